/*
 * Handles the agent client's HTTP actions: setting info values, sending messages to agents or
 * supervisors, screen-watch requests, DTMF, server time and the connect handshake. Each handler
 * reads the AgentStateMachine stored in the request session under "agent" and checks its
 * positional parameters. It then acts through m_Dispatcher, m_AdminAccess or another agent's
 * session found in m_IdentifiedSessions. It answers with Response.SendText, or with request.Reject
 * carrying a status code, where 200 marks success. Connect builds a key=value text reply, and
 * PrepareConnectOrLoginReply adds the culture, agent profile, pauses, contacts, teams and action
 * states to it. m_IdentifiedSessions, m_SupEventsList and the contact list are read or written
 * under a lock.
 */
using Microsoft.JScript;
using Belnolia.Applications;
using Belnolia.Client;
using ZalriRex.Dispatcher;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace Belnolia.Applications
{
    public partial class ClientApp : ClientBaseApplication, Belnolia.Applications.AgentExtensions.IAgentExtensionRegistrar
    {
        /// <summary>
        /// Searches the qualification tree depth first: the node itself first, then each child in
        /// array order. It returns the first active node whose CustomValue equals the code,
        /// ignoring case, or null when none matches. A matching but inactive node does not stop the
        /// search, so its children are still scanned.
        /// </summary>
        private ZalriRex.Admin.Qualification GetQualificationIdByCustomCode(String qualificationCode, ZalriRex.Admin.Qualification parent)
        {
            if (!String.IsNullOrEmpty(parent.CustomValue) && parent.CustomValue.Equals(qualificationCode, StringComparison.InvariantCultureIgnoreCase) && parent.Active)
            {
                return parent;
            }
            else
            {
                if (parent.Children != null)
                {
                    for (int i = 0; i < parent.Children.Length; i++)
                    {
                        ZalriRex.Admin.Qualification result = GetQualificationIdByCustomCode(qualificationCode, parent.Children[i]);
                        // Only an active match ends the loop; otherwise the next sibling is tried.
                        if (result != null && result.Active)
                        {
                            return result;
                        }

                    }
                }
            }
            return null;
        }
        /// <summary>
        /// parameters[0] names an InfoCodes member and is parsed with Enum.Parse. Without the
        /// ignoreCase flag this is case-sensitive, and an unknown name throws ArgumentException.
        /// The meaning of the remaining parameters depends on the code. Cases that break instead of
        /// returning all end at the shared Reject(200) at the bottom.
        /// </summary>
        private void ProcessActionSetInfo(ZalriRex.ApplicationServer.IHttpRequest request, System.Collections.Generic.SortedDictionary<String, String> commands, String[] parameters)
        {
            StringBuilder SB = new StringBuilder();
            AgentStateMachine State = null;
            if (request.Session.ContainsKey("agent"))
            {
                State = request.Session["agent"] as AgentStateMachine;
            }
            if (parameters.Length < 1 || String.IsNullOrEmpty(parameters[0]))
            {
                request.Reject(404);
                return;
            }
            else
            {
                Belnolia.Client.InfoCodes infoCode = (Belnolia.Client.InfoCodes)Enum.Parse(typeof(Belnolia.Client.InfoCodes), parameters[0]);
                switch (infoCode)
                {
                case Belnolia.Client.InfoCodes.RecordingPlayback:
                    // EventShipping is fetched from Domain on first use and cached in
                    // m_EventShipping. If the lookup fails, the recording event is skipped and the
                    // request still gets 200.
                    if (m_EventShipping == null)
                    {
                        try
                        {
                            m_EventShipping = Domain["EventShipping"] as ZalriRex.Data.EventShipping;
                        }
                        catch { }
                    }
                    try
                    {
                        if (m_EventShipping != null)
                        {
                            // Playback sends parameters[1] and parameters[2] with a final flag of
                            // 0. The offset is that of the local time zone from UTC at the current
                            // local time.
                            m_EventShipping.RecordingEvent(DateTime.UtcNow, TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now), String.Empty, String.Empty, State.AgentID, parameters[1], parameters[2], 0);
                        }
                    }
                    catch { }
                    break;
                case Belnolia.Client.InfoCodes.RecordingSave:
                    if (m_EventShipping == null)
                    {
                        try
                        {
                            m_EventShipping = Domain["EventShipping"] as ZalriRex.Data.EventShipping;
                        }
                        catch { }
                    }
                    try
                    {
                        if (m_EventShipping != null)
                        {
                            // Save treats every parameter from index 1 as an "a;b" pair and sends
                            // one event per pair with flag 1. For example
                            // ["RecordingSave","x;y","z;w"] gives two events. An exception in any
                            // pair silently stops the remaining pairs.
                            for (int i = 1; i < parameters.Length; i++)
                            {
                                String[] fields = parameters[i].Split(';');
                                m_EventShipping.RecordingEvent(DateTime.UtcNow, TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now), String.Empty, String.Empty, State.AgentID, fields[0], fields[1], 1);
                            }
                        }
                    }
                    catch { }
                    break;
                case Belnolia.Client.InfoCodes.Qualifications:
                    // Drops the info code and forwards the rest, so ["Qualifications","a","b"]
                    // becomes ["a","b"]. The method returns at once because
                    // ProcessActionSetQualification writes the reply itself.
                    String[] parameters2 = new String[parameters.Length - 1];
                    for (int i = 1; i < parameters.Length; i++) parameters2[i - 1] = parameters[i];
                    ProcessActionSetQualification(request, commands, parameters2);
                    return;
                case Belnolia.Client.InfoCodes.ContactProperty:
                    // Needs a contact id, a key and a value, so at least four entries. With fewer,
                    // the case breaks and the client gets 200 with nothing changed.
                    if (parameters.Length > 3)
                    {
                        String contactId = parameters[1];
                        // An empty id or "*" means the session's active contact. If there is none,
                        // the reply is 404.
                        if (String.IsNullOrEmpty(contactId) || contactId == "*")
                        {
                            if (State != null) contactId = State.ActiveContactId;
                            if (String.IsNullOrEmpty(contactId))
                            {
                                request.Reject(404);
                                return;
                            }
                        }
                        ContactInfo info = State.Contacts.Find(contactId);
                        // A "@@ContactListId" write is refused with 409 when the locally known
                        // contact already has a list id.
                        if (parameters[2].Equals("@@ContactListId"))
                        {
                            if (info != null && !String.IsNullOrEmpty(info.ContactListId))
                            {
                                request.Reject(409, "ContactListId cannot be set twice");
                                return;
                            }
                        }
                        if (m_Dispatcher.SetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Contact, contactId, parameters[2], parameters[3]))
                        {
                            // After a successful write of a "@@" key, the local ContactInfo is
                            // reloaded through ReadContactData. This happens only when the contact
                            // was found in State.Contacts.
                            if (parameters[2].StartsWith("@@"))
                            {
                                if (info != null)
                                {
                                    ReadContactData(State, info, request.Session);
                                }
                            }
                            request.Response.SendText("Success");
                        }
                        else
                        {
                            request.Response.SendText("Failed");
                        }
                        return;
                    }
                    break;
                case Belnolia.Client.InfoCodes.AgentProperty:
                    // Same shape as the contact case, but for an agent, with "*" or an empty id
                    // meaning the caller's own agent. The reply text reflects the boolean result
                    // of SetItemData.
                    if (parameters.Length > 3)
                    {
                        String agentId = parameters[1];
                        if (String.IsNullOrEmpty(agentId) || agentId == "*")
                        {
                            if (State != null) agentId = State.AgentID;
                            if (String.IsNullOrEmpty(agentId))
                            {
                                request.Reject(404);
                                return;
                            }
                        }
                        if (m_Dispatcher.SetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Agent, agentId, parameters[2], parameters[3]))
                        {
                            request.Response.SendText("Success");
                        }
                        else
                            request.Response.SendText("Failed");
                        return;
                    }
                    break;
                case Belnolia.Client.InfoCodes.AgentSubState:
                    // Stores parameters[1] as the caller's "@@WaitingCodeId". The SetItemData
                    // result is ignored and the reply is always 200.
                    if (State != null && parameters.Length > 1)
                    {
                        m_Dispatcher.SetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Agent, State.AgentID, "@@WaitingCodeId", parameters[1]);
                    }
                    break;
                case Belnolia.Client.InfoCodes.ContextData:
                    // parameters[1] is a contact id and parameters[2] is Base64-encoded UTF-8 XML.
                    // A "file:" id unknown to the session gets a temporary ContactInfo with fixed
                    // campaign and list ids. The reply is the XML returned by
                    // ContextData.UpdateContextData. Without a contact or list id, the case falls
                    // through to an empty 200.
                    if (parameters.Length > 2)
                    {
                        ContactInfo info = State.Contacts.Find(parameters[1]);
                        if (info == null && parameters[1].StartsWith("file:"))
                        {
                            info = new ContactInfo('U', parameters[1]);
                            info.CampaignId = "37d5c0aa55544d28853b1addb83844ad";
                            info.ContactListId = "001491d49ee94f6aa6d99594b4c15401";
                        }
                        if (info != null && !String.IsNullOrEmpty(info.ContactListId))
                        {
                            XmlDocument request_xml = new XmlDocument();
                            // Base64 is decoded to bytes, then to a UTF-8 string, then loaded as
                            // XML. Bad Base64 throws FormatException and malformed XML throws
                            // XmlException.
                            request_xml.LoadXml(Encoding.UTF8.GetString(System.Convert.FromBase64String(parameters[2])));
                            request_xml = ContextData.UpdateContextData(m_AdminAccess.GetCampaign(info.CampaignId), null, info.ContactListId, request_xml);
                            request.Response.SendText(request_xml.OuterXml);
                            return;
                        }
                    }
                    break;
                case Belnolia.Client.InfoCodes.SoftphoneStats:
                    // Expects entries 1 to 9 in this fixed order. A number that fails TryParse
                    // becomes 0 and a bool that fails becomes false, so "abc" for bytesSent is
                    // reported as 0.
                    string networkTypeString = parameters[1];
                    int bytesSent = 0; int.TryParse(parameters[2], out bytesSent);
                    int bytesReceived = 0; int.TryParse(parameters[3], out bytesReceived);
                    int packetsSent = 0; int.TryParse(parameters[4], out packetsSent);
                    int packetsReceived = 0; int.TryParse(parameters[5], out packetsReceived);
                    int packetsSentLost = 0; int.TryParse(parameters[6], out packetsSentLost);
                    int packetsReceivedLost = 0; int.TryParse(parameters[7], out packetsReceivedLost);
                    int packetsSentDiscarded = 0; int.TryParse(parameters[8], out packetsSentDiscarded);
                    bool ipNetworkAvailable = false; bool.TryParse(parameters[9], out ipNetworkAvailable);
                    // The statistics are forwarded only when the session has an agent.
                    if (State != null) m_Dispatcher.SetAgentSoftphoneNetworkInfo(State.AgentID, networkTypeString, bytesSent, bytesReceived, packetsSent, packetsReceived, packetsSentLost, packetsReceivedLost, packetsSentDiscarded, ipNetworkAvailable);
                    break;
                // These codes are accepted but nothing is done with them, and the client gets 200.
                case Belnolia.Client.InfoCodes.PredefinedTexts:
                    break;
                case Belnolia.Client.InfoCodes.Attachments:
                    break;
                case Belnolia.Client.InfoCodes.AgentsInfo:
                    break;
                case Belnolia.Client.InfoCodes.SupervisionData:
                    break;
                }
            }
            request.Reject(200);
        }

        /// <summary>
        /// parameters[0] is the destination, parameters[1] the title, and the rest are message
        /// lines. Title and lines are decoded with JScript unescape, which handles %XX and %uXXXX
        /// sequences. The message type and destination flags stay at Default and None unless the
        /// destination uses the "~type~dest~account" form.
        /// </summary>
        private void ProcessActionSendMessage(ZalriRex.ApplicationServer.IHttpRequest request, System.Collections.Generic.SortedDictionary<String, String> commands, String[] parameters)
        {
            StringBuilder SB = new StringBuilder();
            AgentStateMachine State = null;
            if (request.Session.ContainsKey("agent"))
            {
                State = request.Session["agent"] as AgentStateMachine;
            }

            if (parameters.Length < 1 || String.IsNullOrEmpty(parameters[0]))
            {
                request.Reject(404);
                return;
            }
            else
            {
                MessageType messageTypeName = MessageType.Default;
                
                MessageDestinations messageDestination = MessageDestinations.None;
                String destinationAccount = parameters[0];
                String title = parameters.Length > 1 ? GlobalObject.unescape(parameters[1]) : String.Empty;
                String[] message = parameters.Length > 2 ? parameters.Skip(2).Select(z => GlobalObject.unescape(z)).ToArray() : new String[0];
                String senderName = ((ZalriRex.Admin.Agent)State.AdminAgent).DisplayText;
                if (parameters[0].StartsWith("~"))
                {
                    // The split is limited to four parts, so the account may itself contain '~'.
                    // "~Default~Agent~abc" gives ["", "Default", "Agent", "abc"]. Any other part
                    // count keeps the defaults and the raw parameters[0] as the account.
                    String[] extInfo = parameters[0].Split(new char[] { '~' }, 4);
                    if (extInfo.Length == 4)
                    {
                        messageTypeName = (MessageType)Enum.Parse(typeof(MessageType), extInfo[1]);
                        messageDestination = (MessageDestinations)Enum.Parse(typeof(MessageDestinations), extInfo[2]);
                        destinationAccount = extInfo[3];
                    }
                }

                // When the Supervisors flag is set, the message is queued for the supervision loop
                // rather than delivered directly. The reply is 200 without checking that anyone
                // receives it.
                if ((messageDestination & MessageDestinations.Supervisors) != 0)
                {
                    // The source kind is the remaining flags, or Agent when only Supervisors was
                    // set. It is prefixed to the sender's agent id, as in "Agent_<id>".
                    MessageDestinations localSender = messageDestination & ~MessageDestinations.Supervisors;
                    if (localSender == MessageDestinations.None) localSender = MessageDestinations.Agent;

                    lock (m_SupEventsList)
                    {
                        // The data holds the numeric message type, the numeric destination flags,
                        // the sender name and the title, followed by the message lines.
                        m_SupEventsList.Add(new SupervisionLoopItem() { SourceId = localSender.ToString() + "_" + State.AgentID, DataKey = "@@Message", Data = new String[] { ((int)messageTypeName).ToString(), ((int)messageDestination).ToString(), senderName, title }.Concat(message).ToArray() });
                    }
                    request.Reject(200);
                }
                else
                {
                    // The target is looked up first by agent id, then by account. Delivery needs a
                    // live identified session that holds an agent state. Otherwise the reply is
                    // 404.
                    var account = m_AdminAccess.GetAgent(destinationAccount);
                    if (account == null) account = m_AdminAccess.GetAgentByAccount(destinationAccount);
                    if (account != null)
                    {
                        lock (m_IdentifiedSessions)
                        {
                            ZalriRex.ApplicationServer.IHttpSession session;
                            if (m_IdentifiedSessions.TryGetValue(account.Id, out session))
                            {
                                int start = 1;
                                // The legacy text is built from the raw, not unescaped,
                                // parameters. It starts at index 1, or at index 2 when there are
                                // more than two parameters and parameters[1] starts with "~".
                                if (parameters.Length > 2 && parameters[1].StartsWith("~")) start = 2;

                                AgentStateMachine sessionAgent = null; if(session.ContainsKey("agent")) sessionAgent = session["agent"] as AgentStateMachine;
                                if (sessionAgent != null)
                                {
                                    // V2 clients get an AgentMessageEvent carrying the title.
                                    // Other clients get an AgentWarningEvent whose text is
                                    // "[sender description] " followed by the parameters joined
                                    // with CRLF.
                                    if (sessionAgent.IsV2)
                                        session.AddEvent(new AgentMessageEvent(
                                        messageTypeName, State.AgentID, senderName,
                                        sessionAgent.AgentID, String.Empty, title
                                        ));
                                    else
                                        session.AddEvent(new AgentWarningEvent(Belnolia.Client.WarningCodes.Unknown, "["+State.Description+"] " + String.Join("\r\n", parameters, start, parameters.Length - start)));
                                    request.Reject(200);
                                    return;
                                }
                            }
                        }
                    }
                    request.Reject(404);
                }
            }
        }

        /// <summary>
        /// parameters[0] is the agent id whose session receives a Watch event. parameters[1] is the
        /// chosen add-on, and parameters[2] onward are passed through to the event. At least three
        /// entries are needed. The reply is 200 whether or not the target session was found.
        /// </summary>
        private void ProcessActionWatchMe(ZalriRex.ApplicationServer.IHttpRequest request, System.Collections.Generic.SortedDictionary<String, String> commands, String[] parameters)
        {
            StringBuilder SB = new StringBuilder();
            AgentStateMachine State = null;
            String monitoredAgentId = null;
            if (request.Session.ContainsKey("agent"))
            {
                State = request.Session["agent"] as AgentStateMachine;
            }
            if (parameters.Length < 1 || String.IsNullOrEmpty(parameters[0]))
            {
                request.Reject(404);
                return;
            }
            else if (State == null)
            {
                request.Reject(404);
                return;
            }

            monitoredAgentId = parameters[0];
            String addonChosen = parameters[1];
            String prefixAddon = parameters[2].Split('/')[0];
            ZalriRex.ApplicationServer.IHttpSession session = null;
            AgentStateMachine SupState = null;
            lock (m_IdentifiedSessions)
            {
                if (m_IdentifiedSessions.TryGetValue(monitoredAgentId, out session))
                {
                    if (session != null && session.ContainsKey("agent"))
                    {
                        SupState = session["agent"] as AgentStateMachine;
                    }
                }
            }
            if (SupState!=null)
            {
                // The Where filter keeps only entries of the watched agent's ViewClientAddons
                // equal to the chosen add-on. The resulting array holds zero or more copies of
                // that name.
                session.AddEvent(new Watch(true, SupState.ViewClientAddons.Where((s, i) => s.Equals(addonChosen)).ToArray(),
                        parameters.Skip(2).ToArray()));

                // The caller's agent id is stored on the watched agent as "@@ViewedAgent". The
                // "@@ViewScreenStart" trigger then fires with the same id.
                m_Dispatcher.SetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Agent, monitoredAgentId, "@@ViewedAgent", State.AgentID);
                m_Dispatcher.TriggerItem(ZalriRex.Dispatcher.DispatcherItemTypes.Agent, monitoredAgentId, "@@ViewScreenStart", State.AgentID);
            }
            request.Reject(200);
        }

        private void ProcessActionSendDtmf(ZalriRex.ApplicationServer.IHttpRequest request, System.Collections.Generic.SortedDictionary<String, String> commands, String[] parameters)
        {
            StringBuilder SB = new StringBuilder();
            AgentStateMachine State = null;
            if (request.Session.ContainsKey("agent"))
            {
                State = request.Session["agent"] as AgentStateMachine;
            }
            
            if (parameters.Length < 1 || String.IsNullOrEmpty(parameters[0]))
            {
                request.Reject(404);
                return;
            }
            else
            {
                String contactId = State.ActiveContactId;
                if (parameters.Length > 1) contactId = parameters[1];
                if (String.IsNullOrEmpty(contactId))
                {
                    request.Reject(404);
                    return;
                }
                else
                {
                    m_Dispatcher.TriggerItem(ZalriRex.Dispatcher.DispatcherItemTypes.Contact, contactId, "@@DoSendDtmf", parameters[0]);
                    request.Reject(200);
                    return;
                }
            }
        }

        /// <summary>
        /// Finds, among the current culture's 'd' and 'T' patterns, the first one whose output for
        /// a fixed UTC instant equals the standard "d" or "T" output. That yields the explicit
        /// pattern strings behind those formats. A pattern stays empty when nothing matches. The
        /// result is culture name, LCID, date pattern and time pattern, for example
        /// "en-US|1033|M/d/yyyy|h:mm:ss tt" with "|".
        /// </summary>
        private String BuildDateTimeInfoString(String separator)
        {
            String patternDate = "";
            String patternTime = "";            

            DateTime TestDate = new DateTime(2012, 12, 31, 23, 59, 59, DateTimeKind.Utc);
            String TestDateStr1 = TestDate.ToString("d");
            String TestDateStr2 = TestDate.ToString("T");

            foreach (String curPattern in System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetAllDateTimePatterns('d'))
            {
                if (TestDate.ToString(curPattern).Equals(TestDateStr1)) { patternDate = curPattern; break; }
            }
            foreach (String curPattern in System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetAllDateTimePatterns('T'))
            {
                if (TestDate.ToString(curPattern).Equals(TestDateStr2)) { patternTime = curPattern; break; }
            }
            return String.Join(separator, System.Globalization.CultureInfo.CurrentCulture.ToString(), System.Globalization.CultureInfo.CurrentCulture.LCID, patternDate, patternTime);
        }

        /// <summary>
        /// Extends the date/time fields with the positive sign, negative sign, group separator and
        /// decimal separator, eight fields in total. For en-US the tail is "+|-|,|.".
        /// </summary>
        private String BuildCultureInfoString(String separator)
        {
            System.Globalization.NumberFormatInfo cultureNumberFormat = System.Globalization.CultureInfo.CurrentCulture.NumberFormat;
            return String.Join(separator,
                BuildDateTimeInfoString(separator),
                cultureNumberFormat.PositiveSign,
                cultureNumberFormat.NegativeSign,
                cultureNumberFormat.NumberGroupSeparator,
                cultureNumberFormat.NumberDecimalSeparator);
        }

        /// <summary>
        /// The reply lines are: server local time in round-trip "o" format, local ticks, Unix
        /// milliseconds, the shift in ticks, then the four date/time culture fields.
        /// </summary>
        private void ProcessActionServerTime(ZalriRex.ApplicationServer.IHttpRequest request, System.Collections.Generic.SortedDictionary<String, String> commands, String[] parameters)
        {
            DateTime ST = DateTime.Now;
            // Ticks since the Unix epoch are divided by 10,000 ticks per millisecond.
            long UT = (ST.ToUniversalTime().Ticks - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks) / TimeSpan.TicksPerMillisecond;
            long Shift = 0;
            if (commands.ContainsKey("guess"))
            {
                // The client's "guess" is parsed with the server's current culture. Shift is
                // server time minus guess in ticks, so a guess one second behind gives 10000000,
                // sent as "+10000000".
                DateTime GST = DateTime.Parse(commands["guess"]);
                Shift = ST.Subtract(GST).Ticks;
            }
            String patternDate = "";
            String patternTime = "";

            DateTime TestDate = new DateTime(2012, 12, 31, 23, 59, 59, DateTimeKind.Utc);
            String TestDateStr1 = TestDate.ToString("d");
            String TestDateStr2 = TestDate.ToString("T");

            foreach (String curPattern in System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetAllDateTimePatterns('d'))
            {
                if (TestDate.ToString(curPattern).Equals(TestDateStr1)) { patternDate = curPattern; break; }
            }
            foreach (String curPattern in System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetAllDateTimePatterns('T'))
            {
                if (TestDate.ToString(curPattern).Equals(TestDateStr2)) { patternTime = curPattern; break; }
            }
            request.Response.SendText(
                                      ST.ToString("o") + "\r\n" + ST.Ticks.ToString() + "\r\n" + UT + "\r\n" + (Shift > 0 ? "+" : "") + Shift + "\r\n"
                                      + BuildDateTimeInfoString("\r\n")
                , ".txt");
        }

        private void ProcessActionSupervision(ZalriRex.ApplicationServer.IHttpRequest request, System.Collections.Generic.SortedDictionary<String, String> commands, String[] parameters)
        {
        }

        /// <summary>
        /// The reply always opens with the culture line and always ends with the actions line. An
        /// agent state with an active admin agent gets the full profile and a "Agent ... connected"
        /// log entry. Anything else gets "state=none".
        /// </summary>
        private void PrepareConnectOrLoginReply(AgentStateMachine State, StringBuilder SB)
		{
			SB.Append("culture=").AppendLine(BuildCultureInfoString("|"));
			if (State != null)
			{
				var agentInternal = State.AdminAgent as ZalriRex.Admin.Agent;
				if (agentInternal != null && agentInternal.Active)
				{
					ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log(String.Format("Agent {0} connected", State.Account));
					SB.AppendFormat("account=").AppendLine(State.Account);
					SB.AppendFormat("name=").AppendLine(State.Name);
					SB.AppendFormat("extension=").AppendLine(State.Extension);
					// The softphone activation values come from AppDomain data slots keyed by the
					// domain id plus a fixed suffix. The softphone block is written only for an
					// integrated-softphone phone on the agent's extension and when the user name
					// is present. Each value can be overridden by Settings.
					String userName = AppDomain.CurrentDomain.GetData(Domain.DomainId + "21557486-660D-477A-9F5E-8E602EBF78E9") as String;
					String password = AppDomain.CurrentDomain.GetData(Domain.DomainId + "AEDCB883-7AFE-4A57-B888-CC147A7C0867") as String;
					String activationDomain = AppDomain.CurrentDomain.GetData(Domain.DomainId + "EF17CEC6-EAD0-4C56-A64D-0AC7837A6C38") as String;
					var phone = m_AdminAccess.GetPhoneByCode(State.Extension);
					if (phone != null && phone.IntegratedSoftphone && !String.IsNullOrEmpty(userName))
					{
                        var typeLine = Settings["softphone"];
                        // A built-in type name is used when no "softphone" setting exists.
                        if (typeLine == null) typeLine = "Belnolia.Client.Softphone.ZdkWrapper, BelnoliaZdk";

                        SB.AppendFormat("softphone=").AppendLine(typeLine);
                        SB.AppendFormat("softphone.minoutputlevel=").AppendLine(Settings["softphone.minoutputlevel"] ?? "0.25");
						SB.AppendFormat("softphone.mininputlevel=").AppendLine(Settings["softphone.mininputlevel"] ?? "0.25");
						SB.AppendFormat("softphone.activationuser=").AppendLine(Settings["softphone.activationuser"] ?? userName);
						SB.AppendFormat("softphone.activationpassword=").AppendLine(Settings["softphone.activationpassword"] ?? password);
						SB.AppendFormat("softphone.registrationdomain=").AppendLine(Settings["softphone.registrationdomain"] ?? activationDomain);
					}
					SB.AppendFormat("description=").AppendLine(State.Description);
					SB.Append("autoready=").AppendLine(State.AutoReady.ToString());
					// "False" is forced when dialing must go through a supervisor and the agent
					// lacks the Supervisor role. Otherwise AllowDialOnBehalf is sent.
					SB.Append("allowdialonbehalf=").AppendLine(State.ForceDialThroughSup && (State.Roles & Belnolia.Client.ClientRoles.Supervisor) == 0 ? "False" : State.AllowDialOnBehalf.ToString());
					var pauses = m_AdminAccess.GetAgentPauses(State.AgentID);
					foreach (var pause in pauses)
					{
						// Each pause becomes "pausecode_<id>=<description>". An exception on one
						// pause drops only that line.
						try
						{
                            SB.Append("pausecode_").Append(pause.Id).Append('=').AppendLine(pause.Description);
						}
						catch { }
					}
                    foreach(var oa in m_AdminAccess.GetActiveSearchActivities(State.AgentID, null))
                    {
                        var activity = m_AdminAccess.GetOutboundActivity(oa);
                        var mode = m_AdminAccess.GetCampaign(activity.CampaignId);
                        // The line has the form "searchmode_<activity>=<campaign>,<campaign
                        // description>,<activity>,<activity description>". The descriptions are
                        // escaped, which encodes commas, so they cannot add fields.
                        SB.Append("searchmode_").Append(activity.Id).Append('=')
                            .Append(activity.CampaignId).Append(',').Append(GlobalObject.escape(mode.Description)).Append(',')
                            .Append(activity.Id).Append(',').Append(GlobalObject.escape(activity.Description))
                            .AppendLine();
                    }
					if (!String.IsNullOrEmpty(m_Settings["stateSelection"]))
					{
						SB.Append("stateselection=").AppendLine(m_Settings["stateSelection"]);
					}
					SB.AppendFormat("roles=").AppendLine(State.Roles.ToString());

					// Contacts, the active contact and the agent id are written while holding the
					// State lock. Each contact is serialized by ContactInfo.ToString(SB) and
					// followed by CRLF.
					lock (State)
					{
						for (int i = 0; i < State.Contacts.Count; i++)
						{
							SB.Append("contact=");
							State.Contacts[i].ToString(SB);
							SB.Append("\r\n");
						}
						if (!String.IsNullOrEmpty(State.ActiveContactId)) SB.Append("activecontact=").AppendLine(State.ActiveContactId);
						SB.Append("agentid=").AppendLine(State.AgentID);
					}

                    // A supervisor at SupInfoProgressLevel 0 is moved to 1. Any other level is
                    // left unchanged.
                    if ((State.Roles & Belnolia.Client.ClientRoles.Supervisor) != 0)
					{
						if (State.SupInfoProgressLevel == 0) State.SupInfoProgressLevel = 1;
					}
                    // Teams are rebuilt from the admin agent's memberships, skipping links whose
                    // Team is null, and each is marked true. The teams event line is sent only
                    // when team selection is allowed.
                    State.Teams.Clear();
                    foreach(ZalriRex.Admin.AgentTeam at in agentInternal.AgentTeams)
                    {
                        if (at.Team != null) State.Teams.Add(new Belnolia.Client.TeamInfo(at.TeamId, true, at.Team.Description));
                    }
                    if (State.AllowTeamSelection)
                    {
                        SB.Append("event=");
                        new AgentTeamsChangedEvent(State.Teams).ToStringBuilder(ZalriRex.ApplicationServer.HttpSessionEventFormat.Text, SB);
                    }
                    // Stored "@@AgentQueuesInfo" data is replayed through OnDispatcherDataChanged
                    // as though it had just changed.
                    var perso = m_Dispatcher.GetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Agent, State.AgentID, "@@AgentQueuesInfo");
					if (perso != null) OnDispatcherDataChanged(ZalriRex.Dispatcher.DispatcherItemTypes.Agent, State.AgentID, "@@AgentQueuesInfo", perso);
				}
				else
				{
					SB.AppendLine("state=none");
				}
			}
			else
			{
				SB.AppendLine("state=none");
			}

			SB.Append("actions=");
			// Each standard action is written as "key,enabled,active", where active is -1 when
			// unset, and actions are separated by spaces. A key 3 that is enabled with no active
			// value gives "3,1,-1 ".
			foreach (var pair in State.StandardActions)
			{
				var action = pair.Value;
                SB.Append((int)pair.Key).Append(',').Append(pair.Value.Enabled ? '1' : '0').Append(',')
                    .Append(pair.Value.Active.HasValue ? (pair.Value.Active.Value ? "1" : "0") : "-1")
                    .Append(' ');
			}
            SB.AppendLine();
		}

        private void ProcessActionConnect(ZalriRex.ApplicationServer.IHttpRequest request, System.Collections.Generic.SortedDictionary<String, String> commands, String[] parameters)
		{
			try
			{
			    StringBuilder SB = new StringBuilder(1000);
				String Version;
				String SVersion;

				// The version is the text after "Version=" in the assembly's full name, up to the
				// next comma.
				Version = System.Reflection.Assembly.GetExecutingAssembly().FullName.Substring(System.Reflection.Assembly.GetExecutingAssembly().FullName.IndexOf("Version=")+8);
				SVersion = Version.Substring(0, Version.IndexOf(','));
				AgentStateMachine State = null;
				if (request.Session.ContainsKey("agent"))
				{
					State = request.Session["agent"] as AgentStateMachine;
				}
				if (State == null)
				{
					// A session without an agent state gets a new AgentStateMachine bound to this
					// application and the session.
					State = new AgentStateMachine(this, request.Session);
				}
				try
				{
					// Failures in UpdateRequestInfo are ignored so the connect reply is still
					// built.
					State.UpdateRequestInfo(request);
				}
				catch { }

				if (parameters != null)
				{
					foreach (String P in parameters)
					{
						// Parameters are "name=value", split only at the first '='. Only
						// "ipendpoint" is read, ignoring case, and its value is cut at the first
						// ':', so "host:port" keeps "host".
						String[] PV = P.Split(new char[] { '=' }, 2);
						if (PV[0].Equals("ipendpoint", StringComparison.OrdinalIgnoreCase))
						{
							if (PV.Length > 1 && !String.IsNullOrEmpty(PV[1]))
							{
								State.SourceIP = PV[1].Split(':')[0];
							}
						}
					}
				}

				SB.AppendLine("request=connect");
				SB.AppendFormat("server=").AppendLine(ZalriRex.ApplicationServer.BasePacket.ServerVersion);
				SB.AppendFormat("version=").AppendLine(SVersion);
				SB.AppendFormat("session=").AppendLine(request.SessionID);
				// Every setting whose key starts with "client." or "client_", ignoring case, is
				// copied into the reply unchanged as key=value.
				var keys = Settings.AllKeys;
				foreach (String key in keys)
				{
					if (key.StartsWith("client.", StringComparison.OrdinalIgnoreCase) || key.StartsWith("client_", StringComparison.OrdinalIgnoreCase))
					{
						SB.Append(key).Append('=').AppendLine(Settings[key]);
					}
				}
				PrepareConnectOrLoginReply(State, SB);
				// The reply is plain text with its trailing line break trimmed.
				request.Response.Headers.Add("content-type", "text/plain");
				request.Response.SendText(SB.ToString().TrimEnd());
			}
			catch (Exception e)
			{
				// Any exception is logged to Monitoring before it is rethrown.
				ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log(e);
				throw e;
			}
		}
	}
}
