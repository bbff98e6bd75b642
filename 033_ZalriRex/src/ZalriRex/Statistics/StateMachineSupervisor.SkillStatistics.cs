/*
 * Folds one ended contact into a skill's running history counters, with one method for inbound
 * skills and one for outbound skills. Each method first counts the contact and adds its total
 * time. It then asks ContactEndState for the state the contact ended in and adds the count and the
 * contact's total time to the bucket for that state; states with no bucket only write a warning to
 * the monitoring log. The inbound path also moves message counts from the skill's real-time
 * figures into history and recomputes the service-level ratios. Both paths finish by adding the
 * overflow list length and calling OnCallCompleted with the contact.
 */
namespace ZalriRex.Statistics
{
    #region Using Directives

    using System.Collections.Generic;
    using System.Linq;

    using ZalriRex.Interfaces.StateMachine;
    using ZalriRex.Interfaces.Statistics;
    using ZalriRex.Database.Access.ReportingConfig;
    using ZalriRex.ControlInterfaces.NCSFrameworks;
    using ZalriRex.ApplicationServer.Diagnostics;

    #endregion

    /// <summary>
    /// The supervising part of the StateMachine.  This class is responsible for counting up
    /// the inbound and outbound contact statistics of each skill when a contact ends.
    /// </summary>
    public partial class StateMachineSupervisor : StateMachine
    {
        #region Private Methods used internally


        /// <summary>
        /// Calculate the statistics results of an inbound contact that just ended and determine
        /// where this contact fits in the counts for all inbound staistics.
        /// </summary>
        /// <param name="skill">The skill on which the contact was calculated to arrive.</param>
        /// <param name="contact">The contact that just ended.</param>
        private void CalculateInboundStats(Inbound skill, ContactDescription contact)
        {
            // Set to true only for the agent-handled, referring and transfer states; the
            // service-level block after the switch uses it to decide whether this contact counts
            // toward Sla_HandledInTime.
            bool handled = false;

            // Get the history of the current statistics.
            InboundHistory history = skill.History;

            // Update:receieved and receieved time.
            history.Receieved++;
            // Every contact reaching this method is counted as received, including contacts whose
            // end state is later only logged as a warning.
            skill.History.ReceievedTime += contact.TimeTotalContact;

            // While processing, determine where the contact ended, and update the statistics.
            // based on that.
            ZalriRex.ContactState endState = ContactEndState(contact);
            // Each case below raises one or more counters and, for most states, adds
            // TimeTotalContact to the matching time total.
            switch (endState)
            {
                #region If the contact was not finished processing, do not count it.

                // A contact with no end state stays in the received count but lands in no end
                // bucket, so the bucket counts can sum to less than Receieved.
                case ZalriRex.ContactState.None:

                    this.MonitoringLog(
                        string.Format(A.CO.A(26208), contact.Parameters.ContactId, endState),
                        MonitoringLevel.Warning);

                    break;

                #endregion
                #region End in System Pre-IVR - either by the ctrl-d to finish, or the connection is not established.

                // Terminating and EstablishingConnection share one bucket: both count as ending in
                // system processing before the IVR.
                case ZalriRex.ContactState.Terminating:
                case ZalriRex.ContactState.EstablishingConnection:

                    history.EndInSystemProcessing++;
                    skill.History.EndInSystemProcessingTime += contact.TimeTotalContact;

                    break;

                    #endregion
                #region End in IVR - either by the someone hanging up, Finishing, or the Javascript saying Transfer, which means handled.

                case ZalriRex.ContactState.PromptProcessing:

                    history.EndInIvr++;
                    skill.History.EndInIvrTime += contact.TimeTotalContact;

                    // Only a disconnect reason equal to 909 counts as an IVR finish, and any other
                    // reason counts as an IVR abandon. For this state EndInIvr therefore grows by
                    // exactly one of IvrFinish or IvrAbandon.
                    if (contact.Parameters.DisconnectReasons == 909)
                    {
                        history.IvrFinish++;
                        skill.History.IvrFinishTime += contact.TimeTotalContact;
                    }
                    else
                    {
                        history.IvrAbandon++;
                        skill.History.IvrAbandonTime += contact.TimeTotalContact;
                    }

                    break;

                // A script-driven IVR transfer counts as both an IVR end and an IVR finish without
                // looking at the disconnect reason.
                case ZalriRex.ContactState.JavascriptIvrTransfer:

                    history.EndInIvr++;
                    skill.History.EndInIvrTime += contact.TimeTotalContact;

                    history.IvrFinish++;
                    skill.History.IvrFinishTime += contact.TimeTotalContact;

                    break;

                #endregion
                #region The contact is Abandoned anywhere between Outbound Dial and System Pre-IVR.

                case ZalriRex.ContactState.Abandoned:

                    history.Abandoned++;
                    skill.History.AbandonedTime += contact.TimeTotalContact;

                    break;

                #endregion
                #region The contact is Handled by an Agent.

                // Referring is treated exactly like Handled. The contact is then split into
                // Waiting or Direct by whether it waited in the queue, so HandledByAgent grows by
                // the same amount as Waiting plus Direct.
                case ZalriRex.ContactState.Referring:
                case ZalriRex.ContactState.Handled:

                    history.HandledByAgent++;
                    handled = true;
                    skill.History.HandledByAgentTime += contact.TimeTotalContact;

                    if (contact.sWaitInQueue)
                    {
                        history.Waiting++;
                        skill.History.WaitingTime += contact.TimeTotalContact;
                    }
                    else
                    {
                        history.Direct++;
                        skill.History.DirectTime += contact.TimeTotalContact;
                    }

                    break;

                #endregion
                #region Transfer - by user

                // Transfers set handled but leave HandledByAgent untouched, which is why
                // totalHandled below adds Transfer to HandledByAgent.
                case ZalriRex.ContactState.Transfer:

                    handled = true;

                    history.Transfer++;
                    skill.History.TransferTime += contact.TimeTotalContact;

                    break;

                case ZalriRex.ContactState.JavascriptTransfer:

                    handled = true;

                    history.Transfer++;
                    skill.History.TransferTime += contact.TimeTotalContact;

                    break;

                #endregion
                #region The Contact is put on hold and never finished.

                // On the inbound side a contact left on hold is counted as closed. The outbound
                // method only logs this state.
                case ZalriRex.ContactState.OnHold:

                    history.Closed++;
                    skill.History.ClosedTime += contact.TimeTotalContact;

                    break;

                #endregion

                #region If the contact Overflowed into the other skill

                // Overflowed contacts raise a count only, with no time added, since the contact
                // continues in another skill.
                case ZalriRex.ContactState.Overflowed:

                    history.OverflowedContact++;

                    break;

                #endregion

                #region If the contact is still being set up, do nohting with it
                case ZalriRex.ContactState.PreConnect:
                    this.MonitoringLog(
                        string.Format(A.CO.A(26208), contact.Parameters.ContactId, endState),
                        MonitoringLevel.Warning);

                    break;

                #endregion

                default:
                    this.MonitoringLog(
                        string.Format(A.CO.A(26208), contact.Parameters.ContactId, endState),
                        MonitoringLevel.Warning);

                    break;
            }

            // Update:Messages Send and Receieved
            skill.RealTime.ContactMsgSend -= contact.ContactMsgSend;
            // Message counts are subtracted from the skill's real-time totals and added to
            // history, moving this contact's messages from live figures into the totals for ended
            // contacts.
            skill.RealTime.ContactMsgReceived -= contact.ContactMsgReceived;

            history.ContactMsgSend += contact.ContactMsgSend;
            history.ContactMsgReceived += contact.ContactMsgReceived;

            if (contact.OverflowList.Count > 0)
            {
                // OverflowedCount grows by the number of overflow entries, so one contact
                // overflowed twice adds 2 here. This is separate from OverflowedContact, which
                // counts contacts that ended in the Overflowed state.
                skill.History.OverflowedCount += contact.OverflowList.Count;
            }

            // Calculate the Service Level Information here...
            if (skill.Sla_Mode > 0)
            {
                // With Sla_Mode above zero, a handled contact counts as in time only if its queue
                // time does not exceed Sla_Time. For example, with Sla_Time 20, a queue time of 20
                // adds 1 and a queue time of 21 adds 0. Otherwise every handled contact counts as
                // in time.
                if (handled)
                {
                    skill.History.Sla_HandledInTime += ((contact.GetTimeQueue(m_Config.CalculateQueueTimeUseContact) > skill.Sla_Time) ? 0 : 1);
                }
            }
            else
            {
                if (handled)
                {
                    history.Sla_HandledInTime++;
                }
            }

            // Sla Notation goes here also.
            int totalHandled = skill.History.HandledByAgent + skill.History.Transfer;
            // Overflows join the denominator only when Sla_IncludeOverflow is set, and they use
            // the per-entry OverflowedCount rather than OverflowedContact. Contacts that ended in
            // the IVR or in system processing are not part of this total.
            int totalContacts = skill.History.HandledByAgent + skill.History.Abandoned + skill.History.Transfer + (skill.Sla_IncludeOverflow ? skill.History.OverflowedCount : 0);

            if (totalContacts == 0)
            {
                // With no contacts, both ratios are set to 10000000, which on the scale used below
                // reads as 100 percent.
                skill.History.Sla_RatioToHandle = 10000000;
                skill.History.Sla_RatioHandledInTime = 10000000;
            }
            else
            {
                // Ratios are stored as percentages scaled by 100000, and the integer cast
                // truncates. For example, 3 handled out of 4 contacts gives 3 * 10000000 / 4 =
                // 7500000, which reads as 75 percent.
                skill.History.Sla_RatioToHandle = (int)(((double)totalHandled * 100.0 * 100000.0) / totalContacts);
                // The zero check keeps the division from running on an empty denominator; no
                // handled contacts reads as 0 percent in time.
                if (totalHandled > 0) skill.History.Sla_RatioHandledInTime = (int)(((double)skill.History.Sla_HandledInTime * 100.0 * 100000.0) / totalHandled);
                else skill.History.Sla_RatioHandledInTime = 0;
            }

            // Now calculate the supervisor statistics for abandons per agent.
            OnCallCompleted(contact);
        }

        /// <summary>
        /// Calculate the statistics results of an outbound contact that just ended and determine
        /// where this contact fits in the counts for all outbound statistics.
        /// </summary>
        /// <param name="skill">The outbound skill.</param>
        /// <param name="contact">The contact that just ended.</param>
        private void CalculateOutboundStats(Outbound skill, ContactDescription contact)
        {
            // The contact was dialed.
            skill.History.Dialed++;
            // Every outbound contact reaching this method is counted as dialed, whatever its end
            // state.
            skill.History.DialedTime += contact.TimeTotalContact;

            // While processing, determine where the contac ended and update the statistics
            // based on that.
            ZalriRex.ContactState endState = ContactEndState(contact);
            // The outbound buckets mirror the inbound ones, but there is no handled flag and no
            // service-level calculation on this path.
            switch (endState)
            {
                #region If the contact was not finished processing, only count it as dialed.
                case ZalriRex.ContactState.None:

                    this.MonitoringLog(
                        string.Format(A.CO.A(26344), contact.Parameters.ContactId, endState),
                        MonitoringLevel.Warning);

                    break;

                #endregion

                #region The contact was abandoned from the System before IVR
                case ZalriRex.ContactState.Terminating:
                case ZalriRex.ContactState.EstablishingConnection:
                    skill.History.EndInSystemProcessing++;
                    skill.History.EndInSystemProcessingTime += contact.TimeTotalContact;
                    break;
                #endregion

                #region The Contact is Abandoned in IVR

                // Unlike the inbound path, an outbound contact ending during prompt processing is
                // always counted as an IVR abandon, with no disconnect reason check.
                case ZalriRex.ContactState.PromptProcessing:
                    skill.History.EndInIvr++;
                    skill.History.EndInIvrTime += contact.TimeTotalContact;
                    skill.History.IvrAbandon++;
                    skill.History.IvrAbandonTime += contact.TimeTotalContact;
                    break;

                case ZalriRex.ContactState.JavascriptIvrTransfer:

                    skill.History.EndInIvr++;
                    skill.History.EndInIvrTime += contact.TimeTotalContact;
                    skill.History.IvrFinish++;
                    skill.History.IvrFinishTime += contact.TimeTotalContact;

                    break;

                #endregion

                #region The contact was Abandoned in the Queue or Direct

                case ZalriRex.ContactState.Abandoned:

                    skill.History.Abandoned++;
                    skill.History.AbandonedTime += contact.TimeTotalContact;

                    break;

                #endregion

                #region The contact was Successful to the Agent.

                // Successful outbound contacts go to ToAgent rather than HandledByAgent, then
                // split into Waiting or Direct by whether the contact waited in the queue.
                case ZalriRex.ContactState.Referring:
                case ZalriRex.ContactState.Handled:

                    skill.History.ToAgent++;
                    skill.History.ToAgentTime += contact.TimeTotalContact;

                    if (contact.sWaitInQueue)
                    {
                        skill.History.Waiting++;
                        skill.History.WaitingTime += contact.TimeTotalContact;
                    }
                    else
                    {
                        skill.History.Direct++;
                        skill.History.DirectTime += contact.TimeTotalContact;
                    }

                    break;

                #endregion

                // Transfers are counted with their time, but they do not feed any ratio here
                // because the outbound path keeps no service-level totals.
                case ZalriRex.ContactState.Transfer:

                    skill.History.Transfer++;
                    skill.History.TransferTime += contact.TimeTotalContact;

                    break;

                case ZalriRex.ContactState.JavascriptTransfer:

                    skill.History.Transfer++;
                    skill.History.TransferTime += contact.TimeTotalContact;

                    break;

                #region The Contact was Overflowed into another skill.
                // Only the contact count grows and no time is added. The overflow entries
                // themselves are added to OverflowedCount after the switch.
                case ZalriRex.ContactState.Overflowed:

                    // Do not count this contact anywhere.  Except thats its been overflowed.
                    skill.History.OverflowedContact++;

                    break;

                #endregion

                #region The contact was auto closed.

                // AutoClosed gets its own log message here. The inbound method has no case for
                // this state, so there it falls through to the default warning.
                case ZalriRex.ContactState.AutoClosed:
                    this.MonitoringLog(
                        string.Format(A.CO.A(26482), contact.Parameters.ContactId, endState),
                        MonitoringLevel.Warning);

                    break;

                #endregion

                #region The contact is on hold or still being set up, do nohting with it

                // On the outbound side a held contact is only logged, while the inbound method
                // counts it as closed.
                case ZalriRex.ContactState.OnHold:
                    this.MonitoringLog(
                        string.Format(A.CO.A(26344), contact.Parameters.ContactId, endState),
                        MonitoringLevel.Warning);

                    break;

                case ZalriRex.ContactState.PreConnect:
                    this.MonitoringLog(
                        string.Format(A.CO.A(26344), contact.Parameters.ContactId, endState),
                        MonitoringLevel.Warning);

                    break;

                #endregion

                default:
                    this.MonitoringLog(
                        string.Format(A.CO.A(26344), contact.Parameters.ContactId, endState),
                        MonitoringLevel.Warning);

                    break;
            }

            // If the contact has been overflowed 
            if (contact.OverflowList.Count > 0)
            {
                // Overflow entries are added per entry, as on the inbound path, whatever end state
                // the contact reached.
                skill.History.OverflowedCount += contact.OverflowList.Count;
            }

            // Now calculate the supervisor statistics for abandons per agent.
            OnCallCompleted(contact);
        }


        #endregion
    }
}
