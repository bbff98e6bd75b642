/*
 * Answers GetInfo requests by building one plain-text reply in a StringBuilder and sending it with
 * request.Response.SendText. The first parameter picks an InfoCodes case, and the later parameters
 * are case-specific ids, flags, keys or dates. When the session holds an AgentStateMachine, it
 * supplies the agent's id, active contact, teams and contact list. Live item data and the
 * per-agent persistent store are read and written through m_Dispatcher. Configured agents, teams,
 * queues, activities, campaigns, plannings and address books come from m_AdminAccess. Most cases
 * write key=value lines or delimited records and return at once; cases that break out of the
 * switch, and codes with no case, end at the Reject(200) after it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZalriRex;
using ZalriRex.ApplicationServer;
using ZalriRex.Admin;
using System.ComponentModel;
using ZalriRex.Dispatcher;
using ZalriRex.Data;
using System.Data.SqlClient;
using System.Data;
using System.Xml;
using System.Xml.XPath;
using System.Globalization;
using ZalriRex.Notifier;
using Belnolia.Client;
using Microsoft.JScript;
using static Microsoft.JScript.GlobalObject;
using System.Linq;
using Belnolia.Applications.ApiModel;
using Belnolia.Applications.ApiBackend;
using System.Configuration.Install;
using Belnolia.Client.Supervision;
using Belnolia.Client.Policy;


namespace Belnolia.Applications
{
    public partial class ClientApp : ClientBaseApplication, AgentExtensions.IAgentExtensionRegistrar
    {
        /// <summary>
        /// parameters[0] names the info code, and the other entries are read by each case. commands
        /// is used only by the ContextData case, which passes it on unchanged.
        /// </summary>
        void ProcessActionGetInfo(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
        {
            // 1000 is only the starting capacity of the buffer. Every case appends its reply here
            // and sends it as one string.
            StringBuilder sb = new StringBuilder(1000);
            AgentStateMachine agent = null;
            // agent stays null when the session has no "agent" entry, or when that entry is not an
            // AgentStateMachine, because of the as cast. Several cases fall back to values from
            // this agent when a parameter is empty or "*".
            if (request.Session.ContainsKey("agent"))
                agent = request.Session["agent"] as AgentStateMachine;
            // Without a code there is nothing to switch on, so a missing or empty first parameter
            // gets 404 before any parsing.
            if (parameters.Length < 1 || string.IsNullOrEmpty(parameters[0]))
            {
                request.Reject(404);
                return;
            }
            // Enum.Parse accepts the exact member name (it is case-sensitive here) or the member's
            // numeric value written as text.
            InfoCodes code = (InfoCodes)Enum.Parse(typeof(InfoCodes), parameters[0]);
            switch (code)
            {
                #region AgentInfo
                case InfoCodes.AgentsInfo:
                    {
                        // The id to expand comes from parameters[1] when given, otherwise from the
                        // session agent. With neither, coworkerId stays null and nothing is sent
                        // from this case.
                        string coworkerId = null;
                        bool filterOnLoggedInAgents = true;
                        if (parameters.Length > 1)
                        {
                            coworkerId = parameters[1];
                        }
                        else if (agent != null)
                            coworkerId = agent.AgentID;
                        // bool.TryParse sets its out value to false when the text is not "true" or
                        // "false". So a third parameter such as "x" turns the logged-in filter
                        // off, just as "false" does.
                        if (parameters.Length > 2)
                            bool.TryParse(parameters[2], out filterOnLoggedInAgents);
                        if (coworkerId != null)
                        {
                            Agent[] agents = null;
                            // If the id names a known agent, the list is that agent's coworkers.
                            // Otherwise the id is taken as a team id and the list is the team's
                            // members.
                            if (m_AdminAccess.GetAgent(coworkerId) != null)
                            {
                                agents = m_AdminAccess.GetCoworkers(coworkerId);
                            }
                            else
                            {
                                agents = m_AdminAccess.GetAgentsInTeam(coworkerId);
                            }
                            for (int i = 0; i < agents.Length; i++)
                            {
                                // Real-time data is looked up under "Agent_" plus the agent id.
                                // When it is a string array, all of its fields are appended to the
                                // agent's record.
                                object d = m_Dispatcher.GetItemData(DispatcherItemTypes.Agent, "Agent_" + agents[i].Id, "@@RealTime");
                                string[] data = d as string[];
                                if (filterOnLoggedInAgents)
                                {
                                    // With the filter on, an agent is skipped when it has no
                                    // real-time array or when the array's first field is "0".
                                    if (data == null || data[0] == "0")
                                        continue;
                                }
                                // Each record is one line: "id;account;displayText" followed by
                                // ";field" for each real-time field. For example, agent 12 with
                                // real-time {"1","Ready"} gives "12;acc;Name;1;Ready".
                                sb.Append(agents[i].Id).Append(";").Append(escape(agents[i].Account)).Append(";").Append(escape(agents[i].DisplayText));
                                if (data != null)
                                {
                                    for (int j = 0; j < data.Length; j++)
                                        sb.Append(";").Append(escape(data[j]));
                                }
                                sb.AppendLine();
                            }
                            request.Response.SendText(sb.ToString());
                        }
                    }
                    // This case leaves by break and not by return. Control therefore goes on to
                    // the Reject(200) after the switch, including after the text has been sent.
                    break;
                #endregion
                #region ContactProperty
                case InfoCodes.ContactProperty:
                    if (parameters.Length > 1)
                    {
                        string contactId = parameters[1];
                        // An empty id or "*" means the session agent's active contact. When there
                        // is no agent or no active contact, the request gets 404.
                        if (string.IsNullOrEmpty(contactId) || contactId == "*")
                        {
                            if (agent != null)
                                contactId = agent.ActiveContactId;
                            if (string.IsNullOrEmpty(contactId))
                            {
                                request.Reject(404);
                                return;
                            }
                        }
                        if (parameters.Length > 2)
                        {
                            // With a third parameter, only that one data key of the contact is
                            // sent. A missing value is sent as an empty string.
                            object d = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, contactId, parameters[2]);
                            request.Response.SendText((d ?? "").ToString());
                        }
                        else
                        {
                            // With no key, every data item of the contact is written as
                            // "key=value". Skill, language and queue items also get extra lines
                            // that carry their configured descriptions.
                            foreach (IDispatcherData d in m_Dispatcher.ListItemData(DispatcherItemTypes.Contact, contactId))
                            {
                                sb.Append(d.Key).Append('=').AppendLine(escape(d.Value.ToString()));
                                if (d.Key == "@@Skills")
                                {
                                    // The skills value is split on spaces and read in steps of
                                    // three, so only the first token of each triple is used as an
                                    // id. For example, "S1 5 0 S2 3 1" looks up S1 and S2.
                                    string[] skillFields = d.Value.ToString().Split(' ');
                                    for (int i = 0; i < skillFields.Length; i += 3)
                                    {
                                        if (!string.IsNullOrEmpty(skillFields[i]))
                                        {
                                            try
                                            {
                                                // Any exception from the lookup or from reading its
                                                // description is swallowed here. The remaining
                                                // skills and data keys are still written.
                                                sb.Append("$$Skill_").Append(skillFields[i]).Append('=').AppendLine(escape(m_AdminAccess.GetSkill(skillFields[i]).Description));
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                }
                                if (d.Key == "@@Language")
                                {
                                    // Language ids use the same space-separated triples as skills
                                    // and are also resolved through GetSkill. They are written as
                                    // "$$Language_<id>=description".
                                    string[] languageFields = d.Value.ToString().Split(' ');
                                    for (int i = 0; i < languageFields.Length; i += 3)
                                    {
                                        if (!string.IsNullOrEmpty(languageFields[i]))
                                        {
                                            try
                                            {
                                                sb.Append("$$Language_").Append(languageFields[i]).Append('=').AppendLine(escape(m_AdminAccess.GetSkill(languageFields[i]).Description));
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                }
                                if (d.Key == "@@Queue")
                                {
                                    try
                                    {
                                        // The queue value is taken whole as a queue id. Its
                                        // description goes out as "$$Queue_<id>=description", and
                                        // a failed lookup is ignored.
                                        sb.Append("$$Queue_").Append(d.Value.ToString()).Append('=').AppendLine(m_AdminAccess.GetQueue(d.Value.ToString()).Description);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            request.Response.SendText(sb.ToString());
                        }
                        // This return keeps the case from falling through to the Reject(200) after
                        // the switch. It is reached only when a contact id parameter was present.
                        return;
                    }
                    break;
                #endregion
                #region AgentProperty
                case InfoCodes.AgentProperty:
                    // This case needs both an agent id and a data key, so it requires at least
                    // three parameters. With fewer, it breaks to the final Reject(200).
                    if (parameters.Length > 2)
                    {
                        string agentId = parameters[1];
                        // As with contacts, an empty id or "*" stands for the session agent. With
                        // no agent, the request gets 404.
                        if (string.IsNullOrEmpty(agentId) || agentId == "*")
                        {
                            if (agent != null)
                                agentId = agent.AgentID;
                            if (string.IsNullOrEmpty(agentId))
                            {
                                request.Reject(404);
                                return;
                            }
                        }
                        // The single value is sent as text, and a null value is sent as an empty
                        // reply.
                        object d = m_Dispatcher.GetItemData(DispatcherItemTypes.Agent, agentId, parameters[2]);
                        request.Response.SendText(d == null ? "" : d.ToString());
                        return;
                    }
                    break;
                #endregion
                #region Qualifications
                case InfoCodes.Qualifications:
                    if (parameters.Length > 1)
                    {
                        // parameters[1] is an activity id. An unknown id still produces a reply
                        // that holds only the trailing line break.
                        IActivity activity = m_AdminAccess.GetActivity(parameters[1]);
                        if (activity != null)
                        {
                            if (activity.Qualification != null && activity.Active)
                            {
                                // RecurseQualifications writes into the same builder first, so the
                                // summary line always comes after whatever it appends.
                                RecurseQualifications(sb, activity.Qualification);
                                // For an active activity that has a qualification, the summary is
                                // "ActivityQualification=<activityId>;<qualificationId>;0". For
                                // example: "ActivityQualification=A1;Q7;0".
                                sb.Append("ActivityQualification").Append('=').Append(activity.Id).Append(';').Append(activity.Qualification.Id).Append(';').Append(0);
                            }
                            else
                                sb.Append("ActivityQualification").Append('=').Append(activity.Id);
                        }
                        sb.AppendLine();
                        request.Response.SendText(sb.ToString());
                        return;
                    }
                    break;
                #endregion
                #region PickupQueues
                case InfoCodes.PickupQueues:
                    // The list of queue ids comes from executing "@@PickupQueues" on the session
                    // agent's dispatcher item. If the result is not a string sequence, the reply
                    // is empty.
                    IEnumerable<string> queues = m_Dispatcher.ExecuteItem(DispatcherItemTypes.Agent, agent.AgentID, "@@PickupQueues") as IEnumerable<string>;
                    if (queues != null)
                    {
                        foreach (string q in queues)
                        {
                            Queue queue = m_AdminAccess.GetQueue(q);
                            // A queue id with no configuration is still listed, with "-" as its
                            // description. A configured queue is listed only when PickupAllowed is
                            // set and is omitted otherwise.
                            if(queue == null)
                                sb.Append(q).Append("=").Append(escape("-")).AppendLine();
                            else
                                if(queue.PickupAllowed)
                                    sb.Append(q).Append("=").Append(escape(queue.Description)).AppendLine();
                        }
                    }
                    request.Response.SendText(sb.ToString());
                    return;
                #endregion
                #region WaitingContacts
                case InfoCodes.WaitingContacts:
                    // Every parameter after the code is a queue id passed as a filter. For
                    // example, ["WaitingContacts","Q1","Q2"] gives {"Q1","Q2"}, and the code alone
                    // gives an empty array.
                    string[] qs = new string[parameters.Length - 1];
                    if (qs.Length > 0)
                        Array.Copy(parameters, 1, qs, 0, qs.Length);
                    IEnumerable<string> contacts = m_Dispatcher.ExecuteItem(DispatcherItemTypes.Agent, agent.AgentID, "@@WaitingContacts", qs) as IEnumerable<string>;
                    List<string> acts = new List<string>();
                    List<string> queueds = new List<string>();
                    if (contacts != null)
                    {
                        foreach (string contact in contacts)
                        {
                            // The seven keys are read in one call, and the results are used by
                            // position below: 0 originator, 1 destination, 2 activity, 3 queue, 4
                            // media, 5 user data, 6 insert time.
                            object[] d = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, contact, new string[] 
                            {
                                "@@Originator",
                                "@@Destination",
                                "@@ActivityId",
                                "@@Queue",
                                "@@Media",
                                "@@UUI",
                                "@@QueueInsertTime"
                            });
                            // Each contact becomes
                            // "WaitingContact<id>=originator;destination;activity;queue;media;uui;seconds".
                            // The last field is the time since queue insertion, written with the
                            // invariant culture, for example "42.125".
                            sb.Append("WaitingContact").Append(contact).Append("=")
                                .Append(escape(d[0] as string)).Append(";")
                                .Append(escape(d[1] as string)).Append(";")
                                .Append(escape(d[2] as string)).Append(";")
                                .Append(escape(d[3] as string)).Append(";")
                                .Append(escape(d[4].ToString())).Append(";")
                                .Append(escape(d[5] == null ? string.Empty : d[5].ToString())).Append(";")
                                .Append(DateTime.Now.Subtract((DateTime)d[6]).TotalSeconds.ToString(CultureInfo.InvariantCulture));

                            sb.AppendLine();
                            // The distinct activity and queue ids are collected so that each
                            // description is written only once, after all the contact records.
                            if (!acts.Contains(d[2] as string))
                                acts.Add(d[2] as string);
                            if (!queueds.Contains(d[3] as string))
                                queueds.Add(d[3] as string);
                        }
                        // These description lines follow the contact records and use the keys
                        // "ActivityDescription<id>" and "QueueDescription<id>".
                        foreach (string act in acts)
                        {
                            sb.Append("ActivityDescription").Append(act).Append("=").Append(escape(m_AdminAccess.GetActivity(act).Description)).AppendLine();
                        }
                        foreach (string queue in queueds)
                        {
                            sb.Append("QueueDescription").Append(queue).Append("=").Append(escape(m_AdminAccess.GetQueue(queue).Description)).AppendLine();
                        }
                    }
                    request.Response.SendText(sb.ToString());
                    return;
                #endregion
                #region Attachments
                case InfoCodes.Attachments:
                    if (parameters.Length > 1)
                    {
                        // The optional third parameter is a language id used to filter
                        // attachments. When it is absent, every language passes.
                        string qLanguageId = null;
                        if (parameters.Length > 2)
                        {
                            qLanguageId = parameters[2];

                        }
                        IActivity activity = m_AdminAccess.GetActivity(parameters[1]);
                        if (activity != null)
                        {
                            // Attachments belong to the activity's campaign, so both lookups must
                            // succeed. Otherwise the reply is empty.
                            Campaign camp = m_AdminAccess.GetCampaign(activity.CampaignId);
                            if (camp != null)
                            {
                                List<Attachment> atts = camp.Attachments;
                                foreach (Attachment a in atts)
                                {
                                    // An attachment is kept when its compatible medias overlap the
                                    // activity's media type and its language matches. For example,
                                    // a Voice|Email activity keeps an Email attachment, and a
                                    // requested "fr" matches "FR" or an attachment with no
                                    // language.
                                    if ((activity.Type & a.CompatibleMediasValue) != MediaType.None
                                        && (qLanguageId == null || string.IsNullOrEmpty(a.Language) || a.Language.Equals(qLanguageId, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        // Each kept attachment becomes one "id=description" line.
                                        sb.Append(a.Id).Append("=").Append(escape(a.Description)).AppendLine();
                                    }
                                }
                            }
                        }
                        request.Response.SendText(sb.ToString());
                        return;
                    }
                    break;
                #endregion
                #region PredefinedTexts
                case InfoCodes.PredefinedTexts:
                    if (parameters.Length > 1)
                    {
                        // By default the plain-text content is sent. HTML content is sent only
                        // when parameters[2] parses as false.
                        bool q_TextContent = true;
                        string q_LanguageId = null;
                        if (parameters.Length > 2)
                        {
                            // Text that is not a boolean resets the flag to true, so only an
                            // explicit "false" selects HtmlContent.
                            if (!bool.TryParse(parameters[2], out q_TextContent))
                                q_TextContent = true;
                        }
                        if (parameters.Length > 3)
                        {
                            q_LanguageId = parameters[3];

                        }
                        IActivity activity = m_AdminAccess.GetActivity(parameters[1]);
                        if (activity != null)
                        {
                            Campaign camp = m_AdminAccess.GetCampaign(activity.CampaignId);
                            if (camp != null)
                            {
                                List<PredefinedText> texts = camp.PredefinedTexts;
                                foreach (PredefinedText text in texts)
                                {
                                    // The media and language filter is the same as for
                                    // attachments. Here the language id is taken from
                                    // parameters[3].
                                    if ((activity.Type & text.CompatibleMediasValue) != MediaType.None
                                        && (q_LanguageId == null || string.IsNullOrEmpty(text.Language) || text.Language.Equals(q_LanguageId, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        // Each line is "id=description&content". The '&' splits
                                        // the escaped description from the escaped text or HTML
                                        // body.
                                        sb.Append(text.Id).Append("=").Append(escape(text.Description)).Append("&");
                                        if (q_TextContent)
                                            sb.Append(escape(text.TextContent));
                                        else
                                            sb.Append(escape(text.HtmlContent));
                                        sb.AppendLine();
                                    }
                                }
                            }
                        }
                        request.Response.SendText(sb.ToString());
                        return;
                    }
                    break;
                #endregion
                #region SupervisionData
                case InfoCodes.SupervisionData:
                    if (parameters.Length > 1)
                    {
                        try
                        {
                            string[] activities;
                            // parameters[1] is either a campaign id or a comma-separated list of
                            // supervision keys. When no campaign matches, the text is split on
                            // commas and used as given.
                            Campaign camp = m_AdminAccess.GetCampaign(parameters[1]);
                            SupervisionInfo info;
                            if (camp != null)
                            {
                                InboundActivity[] inboundActivities = camp.InboundActivities.ToArray();
                                OutboundActivity[] outboundActivities = camp.OutboundActivities.ToArray();
                                // A campaign is expanded into prefixed keys, inbound activities
                                // first. For example, inbound 10 and 11 and outbound 20 give
                                // "Inbound_10", "Inbound_11", "Outbound_20".
                                activities = new string[inboundActivities.Length + outboundActivities.Length];
                                int current = 0;
                                for (int i = 0; i < inboundActivities.Length; i++)
                                    activities[current++] = "Inbound_" + inboundActivities[i].Id;
                                for (int i = 0; i < outboundActivities.Length; i++)
                                    activities[current++] = "Outbound_" + outboundActivities[i].Id;
                            }
                            else
                                activities = parameters[1].Split(',');
                            foreach (string activity in activities)
                            {
                                try
                                {
                                    sb.Append(activity).Append("=");
                                    // Keys are looked up in m_SupInfoCache. A key missing from the
                                    // cache still produces its "key=" line, with an empty value.
                                    if (m_SupInfoCache.TryGetValue(activity, out info))
                                    {
                                        // The data key comes from parameters[2] and defaults to
                                        // "@@RealTime". Its values are joined with commas. If the
                                        // key is missing, the indexer throws and the catch below
                                        // leaves "key=" empty.
                                        sb.Append(string.Join(",", info.Data[parameters.Length > 2 ? parameters[2] : "@@RealTime"]));
                                    }
                                }
                                catch
                                {
                                }
                                sb.AppendLine();
                            }
                        }
                        catch { }

                    }
                    // The reply is sent even when the campaign lookup failed or no id was given.
                    // In that case the text is empty.
                    request.Response.SendText(sb.ToString());
                    return;
                #endregion SupervisionData
                #region ContextData
                case InfoCodes.ContextData:
                    // The info code is dropped, so the history handler gets the remaining
                    // parameters. For example, ["ContextData","c1","x"] becomes ["c1","x"].
                    string[] newparameters = new string[parameters.Length - 1];
                    for (int i = 1; i < parameters.Length; i++)
                        newparameters[i - 1] = parameters[i];
                    ProcessActionShowHistory(request, commands, newparameters);
                    return;
                #endregion ContextData
                #region AddressBook
                case InfoCodes.AddressBook:
                    if (parameters.Length > 1)
                    {
                        // parameters[2] picks a contact: "*" for the session agent's active
                        // contact, otherwise a contact id in the agent's contact list. Without it,
                        // c stays null and no contact narrows the medias.
                        ContactInfo c = null;
                        if (parameters.Length > 2)
                        {
                            if ("*".Equals(parameters[2]))
                                c = agent.ActiveContactId == null ? null : agent.Contacts.Find(agent.ActiveContactId);
                            else if (agent != null)
                                c = agent.Contacts.Find(parameters[2]);
                        }
                        AddressBookGoal goal = AddressBookGoal.None;
                        // The goal is parsed by name first and then as an integer. If both fail,
                        // it keeps the value that Enum.TryParse left, which is the enum's default.
                        if (!Enum.TryParse<AddressBookGoal>(parameters[1], out goal))
                        {
                            try
                            {
                                goal = (AddressBookGoal)int.Parse(parameters[1]);
                            }
                            catch
                            {
                            }
                        }
                        string destinationFinal = null;
                        List<string> lines = new List<string>();
                        int linecounter = 0;
                        bool toSendAB = false;
                        // In contact-info mode, the contact's destination is written as the first
                        // entry. The goal is then cleared before the address book lookup, which
                        // changes how the lookup, the OutBound test below, HiddenMedias and
                        // ShowHistory behave.
                        if ((goal & AddressBookGoal.ContactInfos) != 0)
                        {
                            toSendAB = true;
                            goal = AddressBookGoal.None;
                            destinationFinal = c.Destination;
                            // Address book records are "ABE" plus a zero-padded eight-digit
                            // counter, for example ABE00000000 and then ABE00000001. Each record
                            // holds nine comma-separated fields: code, description, target, type,
                            // category, state, phone, email and IM address.
                            lines.Add("ABE" + linecounter++.ToString("D8") + "=" + string.Join(",", new string[]{
                                                escape(destinationFinal),
                                                escape("Main"),
                                                string.Empty,
                                                escape(0.ToString()),
                                                escape("Activity"),
                                                "-1",
                                                escape(destinationFinal),
                                                string.Empty,
                                                string.Empty
                                    }));
                        }
                        bool lastContactStatusNotOpened = false;
                        bool suggestActive = true;
                        try
                        {
                            // The lookup uses the agent id, the ids of the agent's active teams,
                            // and the contact's activity and last qualification when a contact was
                            // found. It also returns whether to add coworkers and whether the list
                            // is only a suggestion.
                            IEnumerable<AddressBookEntry> entries = m_AdminAccess.GetAddressBookEntries(agent.AgentID
                                , from t in agent.Teams where t.Active select t.TeamId
                                , c == null ? null : c.ActivityId
                                , c == null ? null : c.LastQualification
                                , goal
                                , out lastContactStatusNotOpened, out suggestActive);
                            if (toSendAB)
                            {
                                try
                                {
                                    // In contact-info mode, LimitToList follows the contact's
                                    // outbound activity and its PreviewDestinationRestrictedToList
                                    // flag. A missing or non-outbound activity throws, and the
                                    // catch keeps the flag from the lookup.
                                    suggestActive = !(m_AdminAccess.GetActivity(c.ActivityId) as OutboundActivity).PreviewDestinationRestrictedToList;
                                }
                                catch
                                {
                                }
                            }
                            // When the lookup returns no entries, the reply is only
                            // "NoAddressBook=true" and "LimitToList=0" or "1". Outside
                            // contact-info mode, LimitToList is always 0 here.
                            if (entries == null)
                            {
                                if (!toSendAB)
                                    suggestActive = true;
                                sb.AppendFormat("NoAddressBook=true\r\nLimitToList={0}", suggestActive ? 0 : 1);
                            }
                            else
                            {
                                List<string> agentIds = new List<string>();

                                object oagent;
                                string[] b;

                                // By default five medias are offered, with Voice as the default.
                                // The contact's media below can narrow this set.
                                MediaType medias = MediaType.Voice | MediaType.Chat | MediaType.Email | MediaType.IM | MediaType.SMS;
                                MediaType defaultMedia = MediaType.Voice;
                                MediaType hiddenMedias = MediaType.None;

                                if (!toSendAB)
                                {
                                    int temp;
                                    // The hiddenAddressBookMedias setting may hold a number or
                                    // MediaType names. Enum.TryParse also accepts comma-separated
                                    // flag names such as "Chat, Email".
                                    if (!int.TryParse(m_ApplicationDefinition.Settings["hiddenAddressBookMedias"], out temp))
                                    {
                                        Enum.TryParse<MediaType>(m_ApplicationDefinition.Settings["hiddenAddressBookMedias"], out hiddenMedias);
                                    }
                                    else
                                    {
                                        hiddenMedias = (MediaType)temp;
                                    }
                                }
                                else
                                {
                                    // Contact-info mode always hides Chat and Email, whatever the
                                    // setting says.
                                    hiddenMedias = MediaType.Chat | MediaType.Email;
                                }

                                if (c != null)
                                {
                                    // The media letter of the contact narrows the offered medias
                                    // to one. Email and chat contacts default to their own media
                                    // only for an OutBound goal, and to Voice otherwise. Any other
                                    // letter keeps the five-media default.
                                    switch (c.Media)
                                    {
                                        case 'V':
                                            medias = MediaType.Voice;
                                            defaultMedia = MediaType.Voice;
                                            break;
                                        case 'M':
                                            medias = MediaType.Email;
                                            if ((goal & AddressBookGoal.OutBound) == AddressBookGoal.OutBound)
                                                defaultMedia = MediaType.Email;
                                            else
                                                defaultMedia = MediaType.Voice;
                                            break;
                                        case 'C':
                                            medias = MediaType.Chat;
                                            if ((goal & AddressBookGoal.OutBound) == AddressBookGoal.OutBound)
                                                defaultMedia = MediaType.Chat;
                                            else
                                                defaultMedia = MediaType.Voice;
                                            break;
                                    }
                                }
                                else
                                {
                                    medias = MediaType.Voice;
                                    defaultMedia = MediaType.Voice;
                                }
                                foreach (AddressBookEntry entry in entries)
                                {
                                    switch (entry.TypeValue)
                                    {
                                        case AddressBookEntryType.Number:
                                            // A number entry is listed only when it has an address
                                            // for at least one offered media. For example, a
                                            // voice-only contact skips entries that hold just an
                                            // email address.
                                            if (((medias & MediaType.Voice) != 0 && !string.IsNullOrEmpty(entry.Phone))
                                                || ((medias & MediaType.Email) != 0 && !string.IsNullOrEmpty(entry.Email))
                                                || ((medias & MediaType.Chat) != 0 && !string.IsNullOrEmpty(entry.IMAddress)))
                                            {
                                                lines.Add("ABE" + linecounter++.ToString("D8") + "=" + string.Join(",", new string[]{
                                                    entry.ShortCode == null ? string.Empty : escape(entry.ShortCode),
                                                    escape(entry.Description),
                                                    string.Empty,
                                                    escape(entry.Type.ToString()),
                                                    escape(entry.Category),
                                                    "-1",
                                                    escape(entry.Phone),
                                                    escape(entry.Email),
                                                    escape(entry.IMAddress)
                                                    }));
                                            }
                                            break;
                                        case AddressBookEntryType.Agent:
                                            // agentIds prevents the same agent from being listed
                                            // twice across agent, team and coworker entries. An
                                            // agent is added only when it has real-time data whose
                                            // first field is not "0".
                                            if (!agentIds.Contains(entry.Target))
                                            {
                                                Agent a = m_AdminAccess.GetAgent(entry.Target);
                                                oagent = m_Dispatcher.GetItemData(DispatcherItemTypes.Agent, "Agent_" + a.Id, "@@RealTime");
                                                b = oagent as string[];
                                                if (b != null && b[0] != "0")
                                                {
                                                    lines.Add("ABE" + linecounter++.ToString("D8") + "=" + string.Join(",", new string[]{
                                                    escape(a.Account),
                                                    escape(a.ShortDisplayText),
                                                    escape(entry.Target),
                                                    escape(entry.Type.ToString()),
                                                    escape(entry.TypeValue.ToString()),
                                                    "-1",
                                                    escape(a.Account),
                                                    escape(a.Account),
                                                    escape(a.Account)
                                                    }));
                                                    agentIds.Add(a.Id);
                                                }
                                            }
                                            break;
                                        case AddressBookEntryType.Queue:
                                            // A queue entry uses the queue's short code as its
                                            // dial value in the code, phone, email and IM fields.
                                            // These fields are empty when the queue has no short
                                            // code.
                                            Queue q = m_AdminAccess.GetQueue(entry.Target);
                                            lines.Add("ABE" + linecounter++.ToString("D8") + "=" + string.Join(",", new string[]{
                                                    q.ShortCode == null ? string.Empty : escape(q.ShortCode),
                                                    escape(q.Description),
                                                    escape(entry.Target),
                                                    escape(entry.Type.ToString()),
                                                    escape(entry.TypeValue.ToString()),
                                                    "-1",
                                                    q.ShortCode == null ? string.Empty : escape(q.ShortCode),
                                                    q.ShortCode == null ? string.Empty : escape(q.ShortCode),
                                                    q.ShortCode == null ? string.Empty : escape(q.ShortCode)
                                                    }));
                                            break;
                                        case AddressBookEntryType.Activity:
                                            // An activity entry's dial value is the numbering plan
                                            // Entry whose Id equals the activity's Destination. It
                                            // stays empty when the activity has no destination or
                                            // no plan matches.
                                            InboundActivity a1 = m_AdminAccess.GetActivity(entry.Target) as InboundActivity;
                                            string destActivity = string.Empty;
                                            if (!string.IsNullOrEmpty(a1.Destination))
                                            {
                                                NumberingPlanEntry[] numberingplans = m_AdminAccess.NumberingPlanEntries;
                                                for (int i = 0; i < numberingplans.Length; i++)
                                                {
                                                    if (numberingplans[i].Id.Equals(a1.Destination))
                                                    {
                                                        destActivity = numberingplans[i].Entry;
                                                        break;
                                                    }
                                                }
                                            }
                                            lines.Add("ABE" + linecounter++.ToString("D8") + "=" + string.Join(",", new string[]{
                                                destActivity,
                                                escape(a1.Description),
                                                escape(entry.Target),
                                                escape(entry.Type.ToString()),
                                                escape(entry.TypeValue.ToString()),
                                                "-1",
                                                destActivity,
                                                destActivity,
                                                destActivity
                                                }));
                                            break;
                                        case AddressBookEntryType.Team:
                                            // A team entry is expanded into its members. Unlike
                                            // single agent entries, each member's type field is
                                            // "1" and the state field carries the first real-time
                                            // field instead of "-1".
                                            Agent[] agents = m_AdminAccess.GetAgentsInTeam(entry.Target);
                                            for (int i = 0; i < agents.Length; i++)
                                            {
                                                if (!agentIds.Contains(agents[i].Id))
                                                {
                                                    oagent = m_Dispatcher.GetItemData(DispatcherItemTypes.Agent, "Agent_" + agents[i].Id, "@@RealTime");
                                                    b = oagent as string[];
                                                    if (b == null)
                                                        continue;
                                                    if (b[0] == "0")
                                                        continue;
                                                    lines.Add("ABE" + linecounter++.ToString("D8") + "=" + string.Join(",", new string[]{
                                                escape(agents[i].Account),
                                                escape(agents[i].ShortDisplayText),
                                                escape(agents[i].Id),
                                                escape(1.ToString()),
                                                escape(entry.TypeValue.ToString()),
                                                b[0],
                                                escape(agents[i].Account),
                                                escape(agents[i].Account),
                                                escape(agents[i].Account)
                                                }));
                                                    agentIds.Add(agents[i].Id);
                                                }
                                            }
                                            break;
                                    }
                                }
                                // When the lookup asks for it, the agent's coworkers who are not
                                // yet listed and are logged in are added under the "Coworkers"
                                // category.
                                if (lastContactStatusNotOpened)
                                {
                                    Agent[] coworkers = m_AdminAccess.GetCoworkers(agent.AgentID);
                                    for (int i = 0; i < coworkers.Length; i++)
                                    {
                                        if (!agentIds.Contains(coworkers[i].Id))
                                        {
                                            oagent = m_Dispatcher.GetItemData(DispatcherItemTypes.Agent, "Agent_" + coworkers[i].Id, "@@RealTime");
                                            b = oagent as string[];
                                            if (b == null)
                                                continue;
                                            if (b[0] == "0")
                                                continue;
                                            lines.Add("ABE" + linecounter++.ToString("D8") + "=" + string.Join(",", new string[]{
                                        escape(coworkers[i].Account),
                                        escape(coworkers[i].ShortDisplayText),
                                        escape(coworkers[i].Id),
                                        1.ToString(),
                                        escape("Coworkers"),
                                        b[0],
                                        escape(coworkers[i].Account),
                                        escape(coworkers[i].Account),
                                        escape(coworkers[i].Account)
                                        }));
                                            agentIds.Add(coworkers[i].Id);
                                        }
                                    }
                                }
                                // The format arguments are not in header order: {0} LimitToList,
                                // {4} HiddenMedias, {2} Medias, {3} DefaultMedia, {5}
                                // DefaultDestination, {6} ShowHistory, {7} ShowSpamButton, {8}
                                // ShowAdvanced, then {1} all ABE lines. Spam and advanced are "1"
                                // only when Email is offered.
                                sb.AppendFormat("LimitToList={0}\r\nHiddenMedias={4}\r\nMedias={2}\r\nDefaultMedia={3}\r\nDefaultDestination={5}\r\nShowHistory={6}\r\nShowSpamButton={7}\r\nShowAdvanced={8}\r\n{1}",
                                    suggestActive ? "0" : "1",
                                    string.Join("\r\n", lines),
                                    (int)medias,
                                    (int)defaultMedia,
                                    (int)hiddenMedias,
                                    destinationFinal,
                                    toSendAB? "0":"1",
                                    (medias & MediaType.Email) != 0 ? "1" : "0",
                                    (medias & MediaType.Email) != 0 ? "1" : "0");
                            }
                        }
                        catch
                        {
                        }
                    }
                    // The builder is written only by the final AppendFormat. An exception during
                    // the lookup or the record building, which the catch above swallows, therefore
                    // gives an empty reply.
                    request.Response.SendText(sb.ToString());
                    return;
                #endregion
                #region LoadABHistory
                case InfoCodes.LoadABHistory:
                    // History is kept in the "BelnoliaClientPersistentData" storage item under
                    // "<agentId>_ABH", for example "A12_ABH". A value that is not a string counts
                    // as no history.
                    object o = m_Dispatcher.GetItemData(DispatcherItemTypes.Storage, "BelnoliaClientPersistentData", string.Format("{0}_ABH", agent.AgentID)) as string;
                    if (o == null)
                    {
                        // With no stored history, nothing is sent back except Reject(200). An
                        // empty stored string still gives "History=".
                        request.Reject(200);
                    }
                    else
                        request.Response.SendText("History=" + escape(o.ToString()));
                    return;
                #endregion
                #region SaveABHistory
                case InfoCodes.SaveABHistory:
                    if (parameters.Length > 1)
                    {
                        // A missing value becomes an empty string. Splitting on the protocol line
                        // separator with RemoveEmptyEntries drops blank lines, so the list starts
                        // empty.
                        string[] oldhist = ((m_Dispatcher.GetItemData(DispatcherItemTypes.Storage, "BelnoliaClientPersistentData", string.Format("{0}_ABH", agent.AgentID)) as string) ?? string.Empty).Split(ProtocolOptions.LineSeparator, StringSplitOptions.RemoveEmptyEntries);
                        List<string> newhistory = new List<string>(oldhist);
                        newhistory.Add(parameters[1]);
                        // Entries are dropped from the front until the list fits. For example,
                        // with m_MaxHistorySize 3, [a,b,c] plus d becomes [b,c,d].
                        while (newhistory.Count > m_MaxHistorySize)
                            newhistory.RemoveAt(0);
                        // The history is stored again as one string joined with "\r\n". The same
                        // storage key is used for reading and writing.
                        m_Dispatcher.SetItemData(DispatcherItemTypes.Storage, "BelnoliaClientPersistentData", string.Format("{0}_ABH", agent.AgentID), string.Join("\r\n", newhistory), true);
                        request.Reject(200);
                    }
                    return;
                #endregion
                #region AppendToABHistory
                case InfoCodes.AppendToABHistory:
                    if (parameters.Length > 1)
                    {
                        List<string> newhistory = null;
                        string hist = m_Dispatcher.GetItemData(DispatcherItemTypes.Storage, "BelnoliaClientPersistentData", string.Format("{0}_ABH", agent.AgentID)) as string;
                        // This matches SaveABHistory, except that a null or empty value is checked
                        // before splitting instead of being replaced by an empty string.
                        if (!string.IsNullOrEmpty(hist))
                        {
                            string[] oldhist = hist.Split(ProtocolOptions.LineSeparator, StringSplitOptions.RemoveEmptyEntries);
                            newhistory = new List<string>(oldhist);
                        }
                        else
                            newhistory = new List<string>();
                        newhistory.Add(parameters[1]);
                        while (newhistory.Count > m_MaxHistorySize)
                            newhistory.RemoveAt(0);
                        m_Dispatcher.SetItemData(DispatcherItemTypes.Storage, "BelnoliaClientPersistentData", string.Format("{0}_ABH", agent.AgentID), string.Join("\r\n", newhistory), true);
                        request.Reject(200);
                    }
                    return;
                #endregion
                #region CallbackAgenda
                case InfoCodes.CallbacksAgenda:
                    if (parameters.Length > 1)
                    {
                        ContactInfo c = null;
                        IActivity activity = null;
                        Campaign camp = null;
                        Planning planning = null;
                        Qualification q = null;
                        // get parameters
                        DateTime start = parameters.Length > 3 ? XmlConvert.ToDateTime(parameters[3], XmlDateTimeSerializationMode.Unspecified) : DateTime.Now.Date;
                        DateTime end = parameters.Length > 4 ? XmlConvert.ToDateTime(parameters[4], XmlDateTimeSerializationMode.Unspecified) : start.AddDays(7);

                        // parameters[1] may be "*" for the active contact, a contact id, a
                        // campaign id or an activity id. These are tried in that order.
                        if ("*".Equals(parameters[1]))
                            c = agent.ActiveContactId == null ? null : agent.Contacts.Find(agent.ActiveContactId);
                        else if (agent != null)
                            c = agent.Contacts.Find(parameters[1]);

                        // get activity
                        if (c != null)
                        {
                            camp = m_AdminAccess.GetCampaign(c.CampaignId);
                            activity = m_AdminAccess.GetActivity(c.ActivityId);
                        }
                        else
                        {
                            // Without a contact, the id is tried as a campaign. If that fails, it
                            // is tried as an activity, whose campaign is then loaded. A campaign
                            // id alone leaves activity null, so no agenda is built.
                            camp = m_AdminAccess.GetCampaign(parameters[1]);
                            if (camp == null)
                            {
                                activity = m_AdminAccess.GetActivity(parameters[1]);
                                if (activity != null)
                                    camp = m_AdminAccess.GetCampaign(activity.CampaignId);
                            }
                        }
                        // get qualification
                        q = parameters.Length > 2 ? m_AdminAccess.GetQualification(parameters[2]) : null;
                        // A qualification that leads to a new activity takes its planning from
                        // that outbound activity's closed actions. Otherwise the planning comes
                        // from the current activity's best callback activity.
                        if (q != null && !string.IsNullOrEmpty(q.NewActivity))
                        {
                            OutboundActivity a = m_AdminAccess.GetActivity(q.NewActivity) as OutboundActivity;
                            if (a != null)
                            {
                                // The loop stops at the first closed action whose planning id
                                // resolves. Later actions are not consulted.
                                for (int i = 0; i < a.ClosedActions.Count && planning == null; i++)
                                {
                                    planning = m_AdminAccess.GetPlanning(a.ClosedActions[i].PlanningId);
                                }
                            }
                        }
                        else
                        {
                            if (activity != null)
                            {
                                OutboundActivity a = m_AdminAccess.GetOutboundActivity(activity.BestCallbackActivity);
                                if (a != null)
                                {
                                    for (int i = 0; i < a.ClosedActions.Count && planning == null; i++)
                                    {
                                        planning = m_AdminAccess.GetPlanning(a.ClosedActions[i].PlanningId);
                                    }
                                }
                            }
                        }
                        // Both a campaign, for the database connection, and an activity, for the
                        // procedure name, are required. Otherwise the reply is empty.
                        if (camp != null && activity != null)
                        {
                            List<Callback> callbacks = new List<Callback>(20);
                            try
                            {
                                using (SqlConnection conn = camp.ConnectionProperties.CreateConnection())
                                {
                                    conn.MonitorConnection();
                                    conn.Open();
                                    using (SqlCommand cmd = conn.CreateCommand())
                                    {
                                        // Each activity has its own stored procedure, named
                                        // "GetTargetedCallbacksEx" followed by the activity id.
                                        // The agent parameter is DBNull when there is no session
                                        // agent.
                                        cmd.CommandText = "GetTargetedCallbacksEx" + activity.Id;
                                        cmd.CommandType = CommandType.StoredProcedure;
                                        cmd.Parameters.AddWithValue("@start", start);
                                        cmd.Parameters.AddWithValue("@end", end);
                                        cmd.Parameters.AddWithValue("@includeAllActivities", true);
                                        if (agent == null)
                                            cmd.Parameters.AddWithValue("@agent", DBNull.Value);
                                        else
                                            cmd.Parameters.AddWithValue("@agent", agent.AgentID);
                                        using (SqlDataReader reader = cmd.ExecuteReader())
                                        {
                                            int iId = -1;
                                            int iTargetHandler = -1;
                                            int iDateBegin = -1;
                                            int iDateEnd = -1;
                                            while (reader.Read())
                                            {
                                                // Column ordinals are looked up on the first row
                                                // only and reused for every later row.
                                                if (iId == -1)
                                                {
                                                    iId = reader.GetOrdinal("SDInternal__id__");
                                                    iTargetHandler = reader.GetOrdinal("SDTargetHandler");
                                                    iDateBegin = reader.GetOrdinal("SDDialStartDate");
                                                    iDateEnd = reader.GetOrdinal("SDDialEndDate");
                                                }
                                                callbacks.Add(new Callback(reader.GetString(iId), reader.GetString(iTargetHandler), reader.GetDateTime(iDateBegin), reader.GetDateTime(iDateEnd)));
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A database failure is logged, not rethrown. Callbacks read
                                // before the failure are still placed in the agenda.
                                ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log(ex.ToString());
                            }


                            // All callbacks go into one anonymous user's calendar as appointments
                            // named by their target handler and spanning their dial window.
                            Agenda.User callbacksUser = new Agenda.User(string.Empty);
                            foreach (Callback callback in callbacks)
                                callbacksUser.Calendar.Add(new Agenda.Appointment(callback.TargetHandler, callback.DialStartDate, callback.DialEndDate, null, null, null));
                            // The schedule splits time into fifteen-minute slots and rates how
                            // occupied each slot is by the callbacks.
                            Agenda.Schedule localSchedule = new Agenda.Schedule(Agenda.Slots.FifteenMinutes, callbacksUser);
                            // One line is produced for each calendar day from start.Date up to but
                            // not including end.Date. With the default end, start at 09:30 gives
                            // seven days starting at that day's midnight.
                            for (DateTime dt = start.Date; dt < end.Date; dt = dt.AddDays(1))
                            {
                                DateTime d1 = dt.Add(new TimeSpan(0, 0, 0));
                                DateTime d2 = dt.Add(new TimeSpan(24, 0, 0));
                                // Each day's window runs from midnight to the next midnight plus
                                // one millisecond. Days with no slots produce no line.
                                Agenda.ScheduleItem[] items = localSchedule[d1, d2.AddMilliseconds(1)];
                                if (items.Length > 0)
                                {
                                    // The day is written as milliseconds since the Unix epoch
                                    // after conversion to UTC. For example, one day after the
                                    // epoch in UTC gives '86400000'.
                                    sb.Append("['").Append((dt.ToUniversalTime().Ticks - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks) / TimeSpan.TicksPerMillisecond).Append("'");
                                    for (int i = 0; i < items.Length; i++)
                                    {
                                        // Urgency is 2 when the planning's check of the slot start
                                        // returns a non-empty string. It is 1 when the slot is
                                        // otherwise under-occupied, and 0 in all other cases.
                                        int urg = 0;
                                        if (planning != null)
                                        {
                                            if (string.IsNullOrEmpty(planning.CheckPlanning(items[i].From)))
                                                urg = 0;
                                            else
                                                urg = 2;
                                        }
                                        if (urg == 0 && items[i].OccupationLevel == Agenda.ScheduleOccupationLevel.UnderOccupied)
                                            urg = 1;
                                        // Each slot becomes a quoted
                                        // "timeName,occupationLevel,urgency,label" item, and the
                                        // day line ends with "]".
                                        sb.Append(",'").Append(items[i].TimeName).Append(',').Append((int)items[i].OccupationLevel).Append(',').Append(urg).Append(',').Append(string.IsNullOrEmpty(items[i].Label) ? "" : escape(items[i].Label)).Append("'");
                                    }
                                    sb.AppendLine("]");
                                }
                            }
                        }
                    }
                    // The agenda text is sent even when it is empty. A call without a second
                    // parameter sends an empty reply.
                    request.Response.SendText(sb.ToString());
                    return;
                #endregion
            }
            // Reached by codes with no case and by cases whose parameter checks failed or that
            // ended with break.
            request.Reject(200);
        }

    }
}
