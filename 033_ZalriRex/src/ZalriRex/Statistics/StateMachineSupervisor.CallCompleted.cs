/*
 * Folds one finished contact into the running supervision statistics. Its outcome, handling and
 * per-action durations go into the Production counters of its campaign, of its voice inbound or
 * outbound activity, of each agent in its agent history and of each known team of those agents.
 * OnCallCompleted first looks up the campaign and, for voice only, the activity in the
 * supervisor's tables. It then walks the agent history and ends with change notifications for
 * campaign and activity. A failed lookup is logged at ERROR level and the rest still runs with
 * that target null. Nothing here resets or deduplicates, so handling one contact twice counts it
 * twice.
 */
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.DataBase;
using System;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;
using ZalriRex.Supervision;

namespace ZalriRex.Statistics
{
    public partial class StateMachineSupervisor : StateMachine
    {
        #region (StatisticProcessAll)  Обработка окончания разговора

        /// <summary>
        /// Expects a finished contact: contact.Parameters and contact.HistoryAgentList are used
        /// without null checks, and so is contact.ContactQualification for qualified contacts.
        /// Every target gets the same outcome rules. A contact is completed only when its action is
        /// Success and its system mapping is Default. It always counts as either qualified or not
        /// qualified. The sign of Positive picks the positive or negative bucket.
        /// </summary>
        private void OnCallCompleted(ContactDescription contact)
        {
            // Declared up front and set to null because the agent action loop and the closing
            // notifications read all three. A null means this contact has no such target, either
            // because the lookup failed or because its media type never does that lookup.
            CampaignDescription campaign = null;
            Inbound inbound = null;
            Outbound outbound = null;

            // On a miss, TryGetValue leaves campaign null and the else branch logs the ids.
            // Processing goes on, so agents and teams are still credited for the contact.
            if (this.m_CampaignList.TryGetValue(contact.Parameters.CampaignId, out campaign))
            {
                if (contact.IsQualified)
                {
                    // Guards against a null value stored under the key, which TryGetValue would
                    // still report as found.
                    if (campaign != null)
                    {
                        // Example: action Success with mapping Default adds one completed contact
                        // and adds TimeTotalContact to the completed time. Success with any other
                        // mapping, or any other action, still counts as qualified below but not as
                        // completed.
                        if (((ZalriRexAction)contact.ContactQualification.Action == ZalriRexAction.Success) && ((Data.MappingType)contact.ContactQualification.SystemMapping == Data.MappingType.Default))
                        {
                            campaign.Production.AddOneToValue(SupProduction.CompletedContacts);
                            campaign.Production.AddToValue(contact.TimeTotalContact, SupProduction.CompletedContactsTime);
                        }
                        // QualifiedCount is credited for every qualified contact whatever the
                        // completed test gave, so the completed contacts are a subset of the ones
                        // counted here.
                        campaign.Production.AddOneToValue(SupProduction.QualifiedCount);
                        // Argued is a separate flag: an argued contact can also land in the
                        // positive or negative bucket below.
                        if (contact.ContactQualification.Argued) campaign.Production.AddOneToValue(SupProduction.ArguedCount);
                        // The sign of Positive picks the bucket. Positive 3 adds one to
                        // PositiveCount and 3 to PositiveSum. Positive -2 adds one to
                        // NegativeCount and -2 to NegativeSum, so NegativeSum receives the
                        // negative value unchanged. Positive 0 touches neither.
                        if (contact.ContactQualification.Positive > 0)
                        {
                            campaign.Production.AddOneToValue(SupProduction.PositiveCount);
                            campaign.Production.AddToValue(contact.ContactQualification.Positive, SupProduction.PositiveSum);
                        }
                        else if (contact.ContactQualification.Positive < 0)
                        {
                            campaign.Production.AddOneToValue(SupProduction.NegativeCount);
                            campaign.Production.AddToValue(contact.ContactQualification.Positive, SupProduction.NegativeSum);
                        }
                    }
                }
                else
                {
                    // An unqualified contact only adds to NotQualifiedCount; the completed, argued
                    // and sign counters are left alone.
                    if (campaign != null) {
                        campaign.Production.AddOneToValue(SupProduction.NotQualifiedCount);
                    }
                }

                if (campaign != null) {
                    // Adds one AgentHandledCount per connected entry in the agent history. A
                    // contact connected to two agents, or to the same agent in two entries, adds
                    // two to the campaign.
                    foreach (ContactAgentActionList agentActionList in contact.HistoryAgentList)
                    {
                        if (agentActionList.Connected)
                            campaign.Production.AddOneToValue(SupProduction.AgentHandledCount);
                    }
                }
            }
            else
            {
                // Logged at ERROR with the campaign id and contact id. The method does not return
                // here; campaign stays null, so later campaign updates are skipped.
                this.MonitoringLog(String.Format(AppLng.Txt.m_DialerErr_233, contact.Parameters.CampaignId, contact.Parameters.ContactId), MonitoringLevel.ERROR);
            }


            // Only voice looks up an activity. Chat, e-mail and any other media type pass through
            // without a lookup, so inbound and outbound stay null for the rest of the method.
            switch (contact.Parameters.ContactType)
            {
                case MediaType.Voice: {
                    ContactDirection direction = contact.Parameters.ContactDirection;
                    // Only the Inbound direction uses the inbound table. Every other direction,
                    // None and Outbound included, is looked up in the outbound table by the same
                    // ActivityId.
                    switch (direction)
                    {
                        case ContactDirection.Inbound:
                            {
                                // A miss leaves inbound null and logs the activity id and contact
                                // id; the agent loop below still runs.
                                if (this.m_InboundList.TryGetValue(contact.Parameters.ActivityId, out inbound))
                                {
                                    if (contact.IsQualified)
                                    {
                                        if (inbound != null)
                                        {
                                            // Same completed, qualified, argued and sign rules as
                                            // the campaign block, here written to the inbound
                                            // activity's Production.
                                            if (((ZalriRexAction)contact.ContactQualification.Action == ZalriRexAction.Success) && ((Data.MappingType)contact.ContactQualification.SystemMapping == Data.MappingType.Default))
                                            {
                                                inbound.Production.AddOneToValue(SupProduction.CompletedContacts);
                                                inbound.Production.AddToValue(contact.TimeTotalContact, SupProduction.CompletedContactsTime);
                                            }
                                            inbound.Production.AddOneToValue(SupProduction.QualifiedCount);
                                            if (contact.ContactQualification.Argued) inbound.Production.AddOneToValue(SupProduction.ArguedCount);
                                            if (contact.ContactQualification.Positive > 0)
                                            {
                                                inbound.Production.AddOneToValue(SupProduction.PositiveCount);
                                                inbound.Production.AddToValue(contact.ContactQualification.Positive, SupProduction.PositiveSum);
                                            }
                                            else if (contact.ContactQualification.Positive < 0)
                                            {
                                                inbound.Production.AddOneToValue(SupProduction.NegativeCount);
                                                inbound.Production.AddToValue(contact.ContactQualification.Positive, SupProduction.NegativeSum);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (inbound != null) {
                                            inbound.Production.AddOneToValue(SupProduction.NotQualifiedCount);
                                        }
                                    }

                                    // Counts connected agent-history entries for the inbound
                                    // activity in the same way as for the campaign.
                                    if (inbound != null) {
                                        foreach (ContactAgentActionList agentActionList in contact.HistoryAgentList)
                                        {
                                            if (agentActionList.Connected)
                                                inbound.Production.AddOneToValue(SupProduction.AgentHandledCount);
                                        }
                                    }

                                }
                                else
                                {
                                    this.MonitoringLog(String.Format(AppLng.Txt.m_DialerErr_240_1, contact.Parameters.ActivityId, contact.Parameters.ContactId), MonitoringLevel.ERROR);
                                }
                            }
                            break;
                        default: {
                                // Outbound and any other non-inbound voice direction share this
                                // path. Only one branch of this switch runs, so at most one of
                                // inbound and outbound ends up non-null.
                                if (this.m_OutboundList.TryGetValue(contact.Parameters.ActivityId, out outbound))
                                {
                                    if (contact.IsQualified)
                                    {
                                        if (outbound != null)
                                        {
                                            // Same completed, qualified, argued and sign rules as
                                            // the campaign and inbound blocks.
                                            if (((ZalriRexAction)contact.ContactQualification.Action == ZalriRexAction.Success) && ((Data.MappingType)contact.ContactQualification.SystemMapping == Data.MappingType.Default))
                                            {
                                                outbound.Production.AddOneToValue(SupProduction.CompletedContacts);
                                                outbound.Production.AddToValue(contact.TimeTotalContact, SupProduction.CompletedContactsTime);
                                            }
                                            outbound.Production.AddOneToValue(SupProduction.QualifiedCount);
                                            if (contact.ContactQualification.Argued) outbound.Production.AddOneToValue(SupProduction.ArguedCount);
                                            if (contact.ContactQualification.Positive > 0)
                                            {
                                                outbound.Production.AddOneToValue(SupProduction.PositiveCount);
                                                outbound.Production.AddToValue(contact.ContactQualification.Positive, SupProduction.PositiveSum);
                                            }
                                            else if (contact.ContactQualification.Positive < 0)
                                            {
                                                outbound.Production.AddOneToValue(SupProduction.NegativeCount);
                                                outbound.Production.AddToValue(contact.ContactQualification.Positive, SupProduction.NegativeSum);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (outbound != null) {
                                            outbound.Production.AddOneToValue(SupProduction.NotQualifiedCount);
                                        }
                                    }

                                    // Connected entries are counted per entry here too, so
                                    // repeated agents add repeatedly.
                                    if (outbound != null) {
                                        foreach (ContactAgentActionList agentActionList in contact.HistoryAgentList)
                                        {
                                            if (agentActionList.Connected)
                                                outbound.Production.AddOneToValue(SupProduction.AgentHandledCount);
                                        }
                                    }
                                }
                                else
                                {
                                    // Logged with the activity id and contact id. outbound stays
                                    // null, so later per-action durations and the final outbound
                                    // notification skip it.
                                    this.MonitoringLog(String.Format(AppLng.Txt.m_DialerErr_240_2, contact.Parameters.ActivityId, contact.Parameters.ContactId), MonitoringLevel.ERROR);
                                }
                            }
                            break;
                    }
                }
                break;
                // Chat and e-mail contacts feed only campaign, agent and team statistics here,
                // since no activity was looked up for them.
                case MediaType.Chat:
                    break;
                case MediaType.EMail:
                    break;
                default:
                    break;
            }
            // Walks the agent history by index and handles each entry on its own. An agent listed
            // in two entries is credited twice with every contact-level counter below.
            for (int i = 0; i < contact.HistoryAgentList.Count; i++)
            {
                // An entry whose AgentId is not in m_AgentList is logged and skipped entirely,
                // along with its action durations and team updates.
                if (m_AgentList.TryGetValue(contact.HistoryAgentList[i].AgentId, out AgentDescription agent))
                {
                    if (contact.IsQualified)
                    {
                        // The agent gets the same outcome counters as the campaign and the
                        // activities. They come from the contact's qualification, not from
                        // anything in this history entry.
                        if (((ZalriRexAction)contact.ContactQualification.Action == ZalriRexAction.Success) && ((Data.MappingType)contact.ContactQualification.SystemMapping == Data.MappingType.Default))
                        {
                            agent.Production.AddOneToValue(SupProduction.CompletedContacts);
                            agent.Production.AddToValue(contact.TimeTotalContact, SupProduction.CompletedContactsTime);
                        }

                        agent.Production.AddOneToValue(SupProduction.QualifiedCount);
                        if (contact.ContactQualification.Argued) agent.Production.AddOneToValue(SupProduction.ArguedCount);
                        if (contact.ContactQualification.Positive > 0)
                        {
                            agent.Production.AddOneToValue(SupProduction.PositiveCount);
                            agent.Production.AddToValue(contact.ContactQualification.Positive, SupProduction.PositiveSum);
                        }
                        else if (contact.ContactQualification.Positive < 0)
                        {
                            agent.Production.AddOneToValue(SupProduction.NegativeCount);
                            agent.Production.AddToValue(contact.ContactQualification.Positive, SupProduction.NegativeSum);
                        }
                        // Each team id on the agent that exists in m_TeamList gets the same
                        // counters; unknown team ids are skipped without logging. Each team raises
                        // its own notification right away, here and again in the action loop, so
                        // listeners can see several refreshes of one team for a single contact.
                        for (int k = 0; k < agent.Parameters.Teams.Count; k++)
                        {
                            if (m_TeamList.TryGetValue(agent.Parameters.Teams[k], out TeamDescription team))
                            {
                                if (((ZalriRexAction)contact.ContactQualification.Action == ZalriRexAction.Success) && ((Data.MappingType)contact.ContactQualification.SystemMapping == Data.MappingType.Default))
                                {
                                    team.Production.AddOneToValue(SupProduction.CompletedContacts);
                                    team.Production.AddToValue(contact.TimeTotalContact, SupProduction.CompletedContactsTime);
                                }

                                team.Production.AddOneToValue(SupProduction.QualifiedCount);
                                if (contact.ContactQualification.Argued) team.Production.AddOneToValue(SupProduction.ArguedCount);
                                if (contact.ContactQualification.Positive > 0)
                                {
                                    team.Production.AddOneToValue(SupProduction.PositiveCount);
                                    team.Production.AddToValue(contact.ContactQualification.Positive, SupProduction.PositiveSum);
                                }
                                else if (contact.ContactQualification.Positive < 0)
                                {
                                    team.Production.AddOneToValue(SupProduction.NegativeCount);
                                    team.Production.AddToValue(contact.ContactQualification.Positive, SupProduction.NegativeSum);
                                }
                                // Only a Production refresh is signalled for the team.
                                OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
                            }
                        }
                    }
                    else	//Если она не квалифицирована
                    {
                        // The unqualified path credits NotQualifiedCount to the agent and to each
                        // known team of the agent, and nothing else about the outcome.
                        agent.Production.AddOneToValue(SupProduction.NotQualifiedCount);
                        for (int k = 0; k < agent.Parameters.Teams.Count; k++)
                        {
                            if (m_TeamList.TryGetValue(agent.Parameters.Teams[k], out TeamDescription team))
                            {
                                team.Production.AddOneToValue(SupProduction.NotQualifiedCount);
                                OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
                            }
                        }
                    }

                    // Connected decides whether this entry counts as handling. Only connected
                    // entries add to the agent's AgentHandledCount and SupervisionHistory totals;
                    // teams get no AgentHandledCount in this method.
                    if (contact.HistoryAgentList[i].Connected)
                    {
                        agent.Production.AddOneToValue(SupProduction.AgentHandledCount);
                        // ContactHandled and ContactHandledTime grow before the media switch. They
                        // include contacts whose media type or direction is then logged as
                        // unexpected, and for those no per-channel total grows.
                        agent.SupervisionHistory.ContactHandled++;
                        agent.SupervisionHistory.ContactHandledTime += contact.TimeTotalContact;

                        // Splits handled count and time by channel, and voice further by
                        // direction. None and unknown values are logged with the contact id
                        // instead of being counted.
                        switch (contact.Parameters.ContactType)
                        {
                            case MediaType.None:
                                MonitoringLog(string.Format(AppLng.Txt.m_DialerLog_178_0, contact.Parameters.ContactId), MonitoringLevel.ERROR);
                                break;
                            case MediaType.Voice: {
                                // Unlike the activity lookup above, other directions are not
                                // counted as outbound here. Only Inbound and Outbound are counted;
                                // None and any other value are logged.
                                switch (contact.Parameters.ContactDirection)
                                {
                                    case ContactDirection.None: {
                                        MonitoringLog(string.Format(AppLng.Txt.m_DialerLog_178_1, contact.Parameters.ContactId), MonitoringLevel.ERROR);
                                    }
                                    break;
                                    case ContactDirection.Inbound: {
                                        agent.SupervisionHistory.ContactInboundHandled++;
                                        agent.SupervisionHistory.ContactInboundHandledTime += contact.TimeTotalContact;
                                    }
                                    break;
                                    case ContactDirection.Outbound: {
                                        agent.SupervisionHistory.ContactOutboundHandled++;
                                        agent.SupervisionHistory.ContactOutboundHandledTime += contact.TimeTotalContact;
                                    }
                                    break;
                                    default:
                                        MonitoringLog(string.Format(AppLng.Txt.m_DialerLog_178_2, contact.Parameters.ContactId, contact.Parameters.ContactDirection), MonitoringLevel.ERROR);
                                        break;
                                }
                            }
                            break;
                            // E-mail and chat are counted per channel without looking at the
                            // direction.
                            case MediaType.EMail: {
                                agent.SupervisionHistory.ContactEMailHandled++;
                                agent.SupervisionHistory.ContactEMailHandledTime += contact.TimeTotalContact;
                            }
                            break;
                            case MediaType.Chat: {
                                agent.SupervisionHistory.ContactChatHandled++;
                                agent.SupervisionHistory.ContactChatHandledTime += contact.TimeTotalContact;
                            }
                            break;
                            default:
                                MonitoringLog(string.Format(AppLng.Txt.m_DialerLog_178, contact.Parameters.ContactId, contact.Parameters.ContactType), MonitoringLevel.ERROR);
                                break;
                        }
                    }

                    // Each action recorded for this entry adds its Duration to the time counter
                    // for its kind. The timed kinds are Dialing, OnLine, OnHold and WrapUp; every
                    // other value is logged with the action value, agent id and contact id.
                    for (int j = 0; j < contact.HistoryAgentList[i].History.Count; j++)
                    {
                        ContactAgentActionItem actionAgent = contact.HistoryAgentList[i].History[j];

                        // Each timed case has the same shape. It adds Duration to the agent, to
                        // each known team and to whichever of campaign, outbound and inbound were
                        // found earlier. For qualified contacts only, it adds it again to the Arg,
                        // Pos or Neg variant of that time.
                        switch (actionAgent.Value)
                        {
                            // NotSelected adds no time and is logged at ERROR level with its own
                            // message.
                            case AgentContactAction.NotSelected_0:
                                this.MonitoringLog(string.Format(AppLng.Txt.m_DialerLogErr_240_2, actionAgent.Value.ToString(), agent.Parameters.AgentId, contact.Parameters.ContactId), MonitoringLevel.ERROR);
                                break;
                            // Example: a qualified, argued contact with Positive 1 and a dialing
                            // action of Duration 12 adds 12 to DialingActionTime, 12 to
                            // DialingActionArgTime and 12 to DialingActionPosTime, for the agent
                            // and for every other resolved target.
                            case AgentContactAction.Dialing_1:
                                agent.Production.AddToValue(actionAgent.Duration, SupProduction.DialingActionTime);
                                for (int k = 0; k < agent.Parameters.Teams.Count; k++)
                                {
                                    if (m_TeamList.TryGetValue(agent.Parameters.Teams[k], out TeamDescription team))
                                    {
                                        team.Production.AddToValue(actionAgent.Duration, SupProduction.DialingActionTime);
                                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
                                    }
                                }
                                // These are the values found before the agent loop. A target that
                                // was missing, or never looked up for this media type, gets
                                // nothing.
                                if (campaign != null) campaign.Production.AddToValue(actionAgent.Duration, SupProduction.DialingActionTime);
                                if (outbound != null) outbound.Production.AddToValue(actionAgent.Duration, SupProduction.DialingActionTime);
                                if (inbound != null) inbound.Production.AddToValue(actionAgent.Duration, SupProduction.DialingActionTime);

                                // The Arg, Pos and Neg variants are filled only for qualified
                                // contacts; for an unqualified one only the plain
                                // DialingActionTime grows.
                                if (contact.IsQualified)
                                {
                                    // DW KpiArg
                                    if (contact.ContactQualification.Argued)
                                        agent.Production.AddToValue(actionAgent.Duration, SupProduction.DialingActionArgTime);

                                    // DW KpiPos
                                    if (contact.ContactQualification.Positive > 0)
                                        agent.Production.AddToValue(actionAgent.Duration, SupProduction.DialingActionPosTime);
                                    else
                                        if (contact.ContactQualification.Positive < 0)
                                        agent.Production.AddToValue(actionAgent.Duration, SupProduction.DialingActionNegTime);

                                    // Team variants follow the agent's. The notification below
                                    // fires even when neither Argued nor a non-zero Positive added
                                    // anything.
                                    for (int k = 0; k < agent.Parameters.Teams.Count; k++)
                                    {    // DW KpiArg
                                        if (m_TeamList.TryGetValue(agent.Parameters.Teams[k], out TeamDescription team))
                                        {
                                            if (contact.ContactQualification.Argued)
                                                team.Production.AddToValue(actionAgent.Duration, SupProduction.DialingActionArgTime);

                                            // DW KpiPos
                                            if (contact.ContactQualification.Positive > 0)
                                                team.Production.AddToValue(actionAgent.Duration, SupProduction.DialingActionPosTime);
                                            else
                                                if (contact.ContactQualification.Positive < 0)
                                                team.Production.AddToValue(actionAgent.Duration, SupProduction.DialingActionNegTime);

                                            OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
                                        }
                                    }
                                    // Campaign and activity variants use the same Argued and sign
                                    // tests. Positive 0 adds to neither the Pos nor the Neg time.
                                    if (campaign != null)
                                    {
                                        // DW KpiArg
                                        if (contact.ContactQualification.Argued)
                                            campaign.Production.AddToValue(actionAgent.Duration, SupProduction.DialingActionArgTime);

                                        // DW KpiPos
                                        if (contact.ContactQualification.Positive > 0)
                                            campaign.Production.AddToValue(actionAgent.Duration, SupProduction.DialingActionPosTime);
                                        else
                                            if (contact.ContactQualification.Positive < 0)
                                            campaign.Production.AddToValue(actionAgent.Duration, SupProduction.DialingActionNegTime);
                                    }
                                    if (outbound != null)
                                    {
                                        // DW KpiArg
                                        if (contact.ContactQualification.Argued)
                                            outbound.Production.AddToValue(actionAgent.Duration, SupProduction.DialingActionArgTime);

                                        // DW KpiPos 
                                        if (contact.ContactQualification.Positive > 0)
                                            outbound.Production.AddToValue(actionAgent.Duration, SupProduction.DialingActionPosTime);
                                        else
                                            if (contact.ContactQualification.Positive < 0)
                                            outbound.Production.AddToValue(actionAgent.Duration, SupProduction.DialingActionNegTime);
                                    }
                                    if (inbound != null)
                                    {
                                        // DW KpiArg 
                                        if (contact.ContactQualification.Argued)
                                            inbound.Production.AddToValue(actionAgent.Duration, SupProduction.DialingActionArgTime);

                                        // DW KpiPos
                                        if (contact.ContactQualification.Positive > 0)
                                            inbound.Production.AddToValue(actionAgent.Duration, SupProduction.DialingActionPosTime);
                                        else
                                            if (contact.ContactQualification.Positive < 0)
                                            inbound.Production.AddToValue(actionAgent.Duration, SupProduction.DialingActionNegTime);
                                    }
                                }
                                break;
                            // Online durations follow the same pattern as dialing, feeding
                            // OnlineActionTime and its qualified Arg, Pos and Neg variants.
                            case AgentContactAction.OnLine_2:
                                agent.Production.AddToValue(actionAgent.Duration, SupProduction.OnlineActionTime);
                                for (int k = 0; k < agent.Parameters.Teams.Count; k++)
                                {
                                    if (m_TeamList.TryGetValue(agent.Parameters.Teams[k], out TeamDescription team))
                                    {
                                        team.Production.AddToValue(actionAgent.Duration, SupProduction.OnlineActionTime);
                                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
                                    }
                                }
                                if (campaign != null) campaign.Production.AddToValue(actionAgent.Duration, SupProduction.OnlineActionTime);
                                if (outbound != null) outbound.Production.AddToValue(actionAgent.Duration, SupProduction.OnlineActionTime);
                                if (inbound != null) inbound.Production.AddToValue(actionAgent.Duration, SupProduction.OnlineActionTime);

                                // Example: a qualified, not argued contact with Positive -1 and an
                                // online action of Duration 30 adds 30 to OnlineActionTime and 30
                                // to OnlineActionNegTime, and nothing to OnlineActionArgTime.
                                if (contact.IsQualified)
                                {
                                    // DW KpiArg
                                    if (contact.ContactQualification.Argued)
                                        agent.Production.AddToValue(actionAgent.Duration, SupProduction.OnlineActionArgTime);

                                    // DW KpiPos
                                    if (contact.ContactQualification.Positive > 0)
                                        agent.Production.AddToValue(actionAgent.Duration, SupProduction.OnlineActionPosTime);
                                    else
                                        if (contact.ContactQualification.Positive < 0)
                                        agent.Production.AddToValue(actionAgent.Duration, SupProduction.OnlineActionNegTime);

                                    // Each known team of the agent is credited and notified again,
                                    // once per online action.
                                    for (int k = 0; k < agent.Parameters.Teams.Count; k++)
                                    {
                                        // DW KpiArg
                                        if (m_TeamList.TryGetValue(agent.Parameters.Teams[k], out TeamDescription team))
                                        {
                                            if (contact.ContactQualification.Argued)
                                                team.Production.AddToValue(actionAgent.Duration, SupProduction.OnlineActionArgTime);

                                            // DW KpiPos
                                            if (contact.ContactQualification.Positive > 0)
                                                team.Production.AddToValue(actionAgent.Duration, SupProduction.OnlineActionPosTime);
                                            else
                                                if (contact.ContactQualification.Positive < 0)
                                                team.Production.AddToValue(actionAgent.Duration, SupProduction.OnlineActionNegTime);
                                            OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
                                        }
                                    }
                                    if (campaign != null)
                                    {
                                        // DW KpiArg
                                        if (contact.ContactQualification.Argued)
                                            campaign.Production.AddToValue(actionAgent.Duration, SupProduction.OnlineActionArgTime);

                                        // DW KpiPos 
                                        if (contact.ContactQualification.Positive > 0)
                                            campaign.Production.AddToValue(actionAgent.Duration, SupProduction.OnlineActionPosTime);
                                        else
                                            if (contact.ContactQualification.Positive < 0)
                                            campaign.Production.AddToValue(actionAgent.Duration, SupProduction.OnlineActionNegTime);
                                    }
                                    if (outbound != null)
                                    {
                                        // DW KpiArg
                                        if (contact.ContactQualification.Argued)
                                            outbound.Production.AddToValue(actionAgent.Duration, SupProduction.OnlineActionArgTime);

                                        // DW KpiPos
                                        if (contact.ContactQualification.Positive > 0)
                                            outbound.Production.AddToValue(actionAgent.Duration, SupProduction.OnlineActionPosTime);
                                        else
                                            if (contact.ContactQualification.Positive < 0)
                                            outbound.Production.AddToValue(actionAgent.Duration, SupProduction.OnlineActionNegTime);
                                    }
                                    if (inbound != null)
                                    {
                                        // DW KpiArg
                                        if (contact.ContactQualification.Argued)
                                            inbound.Production.AddToValue(actionAgent.Duration, SupProduction.OnlineActionArgTime);

                                        // DW KpiPos
                                        if (contact.ContactQualification.Positive > 0)
                                            inbound.Production.AddToValue(actionAgent.Duration, SupProduction.OnlineActionPosTime);
                                        else
                                            if (contact.ContactQualification.Positive < 0)
                                            inbound.Production.AddToValue(actionAgent.Duration, SupProduction.OnlineActionNegTime);
                                    }
                                }
                                break;
                            // Hold durations feed OnHoldActionTime and, for qualified contacts,
                            // its Arg, Pos and Neg variants for every resolved target.
                            case AgentContactAction.OnHold_3:
                                agent.Production.AddToValue(actionAgent.Duration, SupProduction.OnHoldActionTime);
                                for (int k = 0; k < agent.Parameters.Teams.Count; k++)
                                {
                                    if (m_TeamList.TryGetValue(agent.Parameters.Teams[k], out TeamDescription team))
                                    {
                                        team.Production.AddToValue(actionAgent.Duration, SupProduction.OnHoldActionTime);
                                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
                                    }
                                }
                                if (campaign != null) campaign.Production.AddToValue(actionAgent.Duration, SupProduction.OnHoldActionTime);
                                if (outbound != null) outbound.Production.AddToValue(actionAgent.Duration, SupProduction.OnHoldActionTime);
                                if (inbound != null) inbound.Production.AddToValue(actionAgent.Duration, SupProduction.OnHoldActionTime);

                                // Qualified-only split: an argued contact with Positive 0 adds to
                                // OnHoldActionArgTime only.
                                if (contact.IsQualified)
                                {
                                    // DW KpiArg
                                    if (contact.ContactQualification.Argued)
                                        agent.Production.AddToValue(actionAgent.Duration, SupProduction.OnHoldActionArgTime);

                                    // DW KpiPos
                                    if (contact.ContactQualification.Positive > 0)
                                        agent.Production.AddToValue(actionAgent.Duration, SupProduction.OnHoldActionPosTime);
                                    else
                                        if (contact.ContactQualification.Positive < 0)
                                        agent.Production.AddToValue(actionAgent.Duration, SupProduction.OnHoldActionNegTime);

                                    for (int k = 0; k < agent.Parameters.Teams.Count; k++)
                                    {
                                        // DW KpiArg
                                        if (m_TeamList.TryGetValue(agent.Parameters.Teams[k], out TeamDescription team))
                                        {
                                            if (contact.ContactQualification.Argued)
                                                team.Production.AddToValue(actionAgent.Duration, SupProduction.OnHoldActionArgTime);

                                            // DW KpiPos
                                            if (contact.ContactQualification.Positive > 0)
                                                team.Production.AddToValue(actionAgent.Duration, SupProduction.OnHoldActionPosTime);
                                            else
                                                if (contact.ContactQualification.Positive < 0)
                                                team.Production.AddToValue(actionAgent.Duration, SupProduction.OnHoldActionNegTime);
                                            OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
                                        }
                                    }
                                    if (campaign != null)
                                    {
                                        // DW KpiArg
                                        if (contact.ContactQualification.Argued)
                                            campaign.Production.AddToValue(actionAgent.Duration, SupProduction.OnHoldActionArgTime);

                                        // DW KpiPos
                                        if (contact.ContactQualification.Positive > 0)
                                            campaign.Production.AddToValue(actionAgent.Duration, SupProduction.OnHoldActionPosTime);
                                        else
                                            if (contact.ContactQualification.Positive < 0)
                                            campaign.Production.AddToValue(actionAgent.Duration, SupProduction.OnHoldActionNegTime);
                                    }
                                    if (outbound != null)
                                    {
                                        // DW KpiArg
                                        if (contact.ContactQualification.Argued)
                                            outbound.Production.AddToValue(actionAgent.Duration, SupProduction.OnHoldActionArgTime);

                                        // DW KpiPos  
                                        if (contact.ContactQualification.Positive > 0)
                                            outbound.Production.AddToValue(actionAgent.Duration, SupProduction.OnHoldActionPosTime);
                                        else
                                            if (contact.ContactQualification.Positive < 0)
                                            outbound.Production.AddToValue(actionAgent.Duration, SupProduction.OnHoldActionNegTime);
                                    }
                                    if (inbound != null)
                                    {
                                        // DW KpiArg
                                        if (contact.ContactQualification.Argued)
                                            inbound.Production.AddToValue(actionAgent.Duration, SupProduction.OnHoldActionArgTime);

                                        // DW KpiPos
                                        if (contact.ContactQualification.Positive > 0)
                                            inbound.Production.AddToValue(actionAgent.Duration, SupProduction.OnHoldActionPosTime);
                                        else
                                            if (contact.ContactQualification.Positive < 0)
                                            inbound.Production.AddToValue(actionAgent.Duration, SupProduction.OnHoldActionNegTime);
                                    }
                                }
                                break;
                            // Wrap-up durations follow the same pattern, feeding WrapUpActionTime
                            // and its qualified variants.
                            case AgentContactAction.WrapUp_4:
                                agent.Production.AddToValue(actionAgent.Duration, SupProduction.WrapUpActionTime);
                                for (int k = 0; k < agent.Parameters.Teams.Count; k++)
                                {
                                    if (m_TeamList.TryGetValue(agent.Parameters.Teams[k], out TeamDescription team))
                                    {
                                        team.Production.AddToValue(actionAgent.Duration, SupProduction.WrapUpActionTime);
                                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
                                    }
                                }
                                if (campaign != null) campaign.Production.AddToValue(actionAgent.Duration, SupProduction.WrapUpActionTime);
                                if (outbound != null) outbound.Production.AddToValue(actionAgent.Duration, SupProduction.WrapUpActionTime);
                                if (inbound != null) inbound.Production.AddToValue(actionAgent.Duration, SupProduction.WrapUpActionTime);

                                // Example: a qualified contact, argued, with Positive 2 and a
                                // wrap-up of Duration 5 adds 5 to WrapUpActionTime,
                                // WrapUpActionArgTime and WrapUpActionPosTime, for the agent and
                                // each resolved target.
                                if (contact.IsQualified)
                                {
                                    // DW KpiArg
                                    if (contact.ContactQualification.Argued)
                                        agent.Production.AddToValue(actionAgent.Duration, SupProduction.WrapUpActionArgTime);

                                    // DW KpiPos
                                    if (contact.ContactQualification.Positive > 0)
                                        agent.Production.AddToValue(actionAgent.Duration, SupProduction.WrapUpActionPosTime);
                                    else
                                        if (contact.ContactQualification.Positive < 0)
                                        agent.Production.AddToValue(actionAgent.Duration, SupProduction.WrapUpActionNegTime);

                                    for (int k = 0; k < agent.Parameters.Teams.Count; k++)
                                    {
                                        if (m_TeamList.TryGetValue(agent.Parameters.Teams[k], out TeamDescription team))
                                        {
                                            // DW KpiArg
                                            if (contact.ContactQualification.Argued)
                                                team.Production.AddToValue(actionAgent.Duration, SupProduction.WrapUpActionArgTime);

                                            // DW KpiPos
                                            if (contact.ContactQualification.Positive > 0)
                                                team.Production.AddToValue(actionAgent.Duration, SupProduction.WrapUpActionPosTime);
                                            else
                                                if (contact.ContactQualification.Positive < 0)
                                                team.Production.AddToValue(actionAgent.Duration, SupProduction.WrapUpActionNegTime);
                                            OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
                                        }
                                    }
                                    if (campaign != null)
                                    {
                                        // DW KpiArg
                                        if (contact.ContactQualification.Argued)
                                            campaign.Production.AddToValue(actionAgent.Duration, SupProduction.WrapUpActionArgTime);

                                        // DW KpiPos
                                        if (contact.ContactQualification.Positive > 0)
                                            campaign.Production.AddToValue(actionAgent.Duration, SupProduction.WrapUpActionPosTime);
                                        else
                                            if (contact.ContactQualification.Positive < 0)
                                            campaign.Production.AddToValue(actionAgent.Duration, SupProduction.WrapUpActionNegTime);
                                    }
                                    if (outbound != null)
                                    {
                                        // DW KpiArg
                                        if (contact.ContactQualification.Argued)
                                            outbound.Production.AddToValue(actionAgent.Duration, SupProduction.WrapUpActionArgTime);

                                        // DW KpiPos
                                        if (contact.ContactQualification.Positive > 0)
                                            outbound.Production.AddToValue(actionAgent.Duration, SupProduction.WrapUpActionPosTime);
                                        else
                                            if (contact.ContactQualification.Positive < 0)
                                            outbound.Production.AddToValue(actionAgent.Duration, SupProduction.WrapUpActionNegTime);
                                    }
                                    if (inbound != null)
                                    {
                                        // DW KpiArg
                                        if (contact.ContactQualification.Argued)
                                            inbound.Production.AddToValue(actionAgent.Duration, SupProduction.WrapUpActionArgTime);

                                        // DW KpiPos
                                        if (contact.ContactQualification.Positive > 0)
                                            inbound.Production.AddToValue(actionAgent.Duration, SupProduction.WrapUpActionPosTime);
                                        else
                                            if (contact.ContactQualification.Positive < 0)
                                            inbound.Production.AddToValue(actionAgent.Duration, SupProduction.WrapUpActionNegTime);
                                    }
                                }
                                break;
                            // Free and Manual add no time here. Both log the same message at ERROR
                            // level with the action value, agent id and contact id.
                            case AgentContactAction.Free_5:
                                this.MonitoringLog(string.Format(AppLng.Txt.m_DialerLogErr_240, actionAgent.Value.ToString(), agent.Parameters.AgentId, contact.Parameters.ContactId), MonitoringLevel.ERROR);
                                break;
                            case AgentContactAction.Manual_6:
                                this.MonitoringLog(string.Format(AppLng.Txt.m_DialerLogErr_240, actionAgent.Value.ToString(), agent.Parameters.AgentId, contact.Parameters.ContactId), MonitoringLevel.ERROR);
                                break;
                            // Any other action value is logged with a third message and likewise
                            // adds no time.
                            default:
                                this.MonitoringLog(string.Format(AppLng.Txt.m_DialerLogErr_240_1, actionAgent.Value.ToString(), agent.Parameters.AgentId, contact.Parameters.ContactId), MonitoringLevel.ERROR);
                                break;
                        }
                    }

                    // One agent notification per found history entry, raised after all of its
                    // counters and action times are in. The two refresh kinds are joined with a
                    // bitwise OR, so listeners are told about both history and production.
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(agent.Parameters.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.History | SupervisionRefreshType.Production));
                }
                else
                {
                    // Logs the unknown agent id with the contact id. That entry's connected flag
                    // and actions are ignored.
                    MonitoringLog(string.Format(AppLng.Txt.m_DialerLogErr_244, contact.HistoryAgentList[i].AgentId, contact.Parameters.ContactId), MonitoringLevel.ERROR);
                }
            }
            // Campaign and activity notifications come last, once each, after every agent entry
            // has added its action times to them. A target that was never found raises nothing.
            if (campaign != null) OnSupervisionItemChanged(new SupervisionChangeEventArgs(campaign.Id, SupervisionDataClass.Campaign, SupervisionRefreshType.Production));
            if (inbound != null) OnSupervisionItemChanged(new SupervisionChangeEventArgs(inbound.Id, SupervisionDataClass.Inbound, SupervisionRefreshType.Production));
            if (outbound != null) OnSupervisionItemChanged(new SupervisionChangeEventArgs(outbound.Id, SupervisionDataClass.Outbound, SupervisionRefreshType.Production));

        }

        #endregion
    }
}
