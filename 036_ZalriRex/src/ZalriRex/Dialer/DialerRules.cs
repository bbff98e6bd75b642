/*
 * Decides what follow-up the dialer engine should get for a contact whose dial attempts reached
 * nobody. ContactNotReached first takes the highest end reason across the contact's dialed
 * destinations, and forces it to ConsoleSimulatorInvalid once congestions hit the engine limit. It
 * then picks one path. Agent-unavailable qualification and search mode return early. Otherwise the
 * outbound activity's callback rule is used if it yields an action; if not, per-reason rules from
 * the engine settings apply, or the settings' callback rule for callback contacts. Each path makes
 * at most one Suggest call on the ActivityEngine and returns the chosen destination and reason as
 * a DialDisconnectionDestinationPair.
 */
using System;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Dialer {
    /// <summary>
    /// Keeps no state besides the engine reference, so each call reads the engine's settings and
    /// admin activity as they stand at that moment.
    /// </summary>
    public class DialerRules {
        #region Fields

        /// <summary>
        /// Supplies Settings, AdminActivity, Monitoring and Id, and receives every Unlock and
        /// Suggest call; it is assigned only in the constructor.
        /// </summary>
        private ActivityEngine _engine;

        #endregion

        /// <summary>
        /// Result of ContactNotReached: the destination tied to the worst end reason, and the
        /// reason actually used, which may be the forced congestion value.
        /// </summary>
        public class DialDisconnectionDestinationPair {
            public DialDisconnectionDestinationPair
                (string destination, DialDisconnectionReason disconnectionReason)
            {
                // The property name DisconectReason is used as it stands by every caller of this
                // type.
                DisconectReason = disconnectionReason;
                Destination = destination;
            }

            public DialDisconnectionReason DisconectReason { get; set; }
            public string Destination { get; set; }
        }

        /// <summary>
        /// The engine is stored without a check; a null engine surfaces as a NullReferenceException
        /// at the first settings read in ContactNotReached.
        /// </summary>
        public DialerRules(ActivityEngine engine) {
            this._engine = engine;
        }

        /// <summary>
        /// Check the derived callback rules from outbound campaign (Contact Not Reachable data) 
        /// to see what action has to be taken.
        /// </summary>
        /// <param name="contact"></param>
        /// <returns></returns>
        public DialDisconnectionDestinationPair ContactNotReached(Contact contact) {
            // disconnection reason
            DialDisconnectionReason disconnectReason = 0;
            // Stays null, and the reason stays 0, when both arrays are empty or no end reason is
            // greater than 0; the pair is then returned with a null destination.
            string destination = null;
            // get worst case disconnection reason
            for (int i = 0;
                i < contact.DestinationsDialed.Length && i < contact.DestinationEndReasons.Length; i++)
            {
                // Compares the enum's underlying values, and only the shorter of the two arrays'
                // lengths is scanned. Because the test is strictly greater, the first destination
                // with the highest reason wins ties. For example, with reasons [B, A, B] where B
                // is above A, index 0 is kept.
                if (contact.DestinationEndReasons[i] > disconnectReason) {
                    //console simulator fix:- treat as invalid not repeatable
                    //this has to go here because the destinations dialed are not being changed
                    if (contact.DestinationEndReasons[i] != DialDisconnectionReason.ConsoleSimulatorInvalid) {
                        // A ConsoleSimulatorInvalid entry never becomes the reason here, so later
                        // entries are still compared against the earlier, lower value.
                        disconnectReason = contact.DestinationEndReasons[i];
                    }
                    // This runs even for a skipped ConsoleSimulatorInvalid entry, so the returned
                    // destination can belong to that entry while the reason comes from an earlier
                    // one.
                    destination = contact.DestinationsDialed[i];
                }
            }

            // Equivalent to CongestionCount >= MaxConsecutiveCongestions for whole numbers. For
            // example, with a limit of 3, a count of 3 or more forces the simulator reason
            // whatever the loop found.
            if (!(contact.CongestionCount < _engine.Settings.MaxConsecutiveCongestions)) {
                disconnectReason = DialDisconnectionReason.ConsoleSimulatorInvalid;
            }

            // Filled in only by the two reason-to-state switches below; on the early-return paths
            // and the contact-callback path it keeps its default value when passed to the engine.
            ContactState resultContactState = default(ContactState);
            // Chosen from engine settings or a built-in default on the non-derived paths; left
            // null means no Suggest call is made.
            DialerSettings.DialerRuleDefinition applicableRuleDefinition = null;

            // SKILLED AGENT QUALIFICATION in SEARCH MODE -----------------------
            if (disconnectReason == DialDisconnectionReason.AgentUnavailable
                && (!string.IsNullOrEmpty(contact.Qualification) || contact.SearchMode))
            {
                // Only search-mode contacts are unlocked here; a contact with a qualification
                // outside search mode returns without any engine call.
                if (contact.SearchMode) {
                    _engine.UnlockContact(contact.ContactListId, contact.ContactId);
                }

                // Returns before any callback rule is consulted, so no retry or callback is
                // suggested for this case.
                return new DialDisconnectionDestinationPair(destination, disconnectReason);
            }
            
            // -------------------------------------------------------------------

            //console simulator fix -- ignore callback rules in global search mode and just return as
            if (_engine.Settings.IgnoreCallbackRulesInSearchMode && contact.SearchMode) {
                // Unlocks first, then marks the contact not to be retried with state Qualified,
                // skipping both the derived and the engine rules.
                _engine.UnlockContact(contact.ContactListId, contact.ContactId);
                // The last argument compares the still-default state, so it is evaluated before
                // any mapping has happened.
                _engine.SuggestDoNotRetry(contact.ContactListId, contact.ContactId,
                                            contact.DialId, ContactState.Qualified, null,
                                            resultContactState != ContactState.AgentUnavailable);

                return new DialDisconnectionDestinationPair(destination, disconnectReason);
            }
            //DERIVED CALLBACK RULE - override dialer engine settings from outbound campaign admin --------------
            OutboundActivity activity = _engine.AdminActivity as OutboundActivity;
            // The derived path is taken only when the engine's admin activity is an
            // OutboundActivity with a callback rule; otherwise control drops to the engine rules.
            if (activity != null && activity.CallbackRule != null) {
                // The consecutive count is passed only when the current reason repeats the
                // contact's last end reason. For example, with last reason Busy and count 2, a
                // Busy result passes 2 and a NoAnswer result passes 0.
                CallbackRuleAction action = activity.CallbackRule.GetAction(disconnectReason,
                                                                            disconnectReason ==
                                                                            contact.ContactInformation.LastEndReason
                                                                                ? contact.ContactInformation.
                                                                                      ConsecutiveEndReasonCount
                                                                                : 0,
                                                                            contact.ContactInformation.TotalDialed,
                                                                            contact.ContactReasonIsCallback);
                // A null action is not final; control continues to the engine's own rules after
                // logging.
                if (action != null) {
                    // some transformation between disposition types because of different enums
                    switch (disconnectReason) {
                        // Maps the dialer reason onto the contact-state enum used by the Suggest
                        // calls; any reason not listed keeps the default state.
                        case DialDisconnectionReason.Fax:
                            resultContactState = ContactState.Fax;
                            break;
                        case DialDisconnectionReason.Disturbed:
                            resultContactState = ContactState.DisturbedTone;
                            break;
                        case DialDisconnectionReason.NoAnswer:
                            resultContactState = ContactState.NoAnswer;
                            break;
                        case DialDisconnectionReason.AnsweringMachine:
                            resultContactState = ContactState.AnsweringMachine;
                            break;
                        case DialDisconnectionReason.Busy:
                            resultContactState = ContactState.DialResultBusy;
                            break;
                        case DialDisconnectionReason.ValidityEllapsed:
                            resultContactState = ContactState.ValidityTimeEllapsed;
                            break;
                        case DialDisconnectionReason.AgentUnavailable:
                            resultContactState = ContactState.AgentUnavailable;
                            break;
                        case DialDisconnectionReason.Abandoned:
                            resultContactState = ContactState.Abandoned;
                            break;
                        case DialDisconnectionReason.ConsoleSimulatorInvalid:
                            // The forced congestion reason is reported as a congested tone.
                            resultContactState = ContactState.CongestedTone;
                            break;
                    }

                    // translate and apply action
                    switch (action.ActionValue) {
                        // Times are computed from DateTime.Now in minutes. For example,
                        // RelativeDelay 30 and Validity 60 give a window from now+30 to now+90
                        // minutes.
                        case QualificationAction.SuggestCallbackSameTarget:
                            // suggest callback to same target as it was attempted
                            if (!action.LooseTarget) {
                                // A known target destination is passed through so the callback
                                // goes back to the same number and handler; otherwise only the
                                // handler is kept.
                                if (contact.ContactInformation.TargetDestination != null
                                    && !string.IsNullOrEmpty(contact.ContactInformation.TargetDestination.Destination))
                                {
                                    _engine.SuggestCallback(contact.ContactListId, contact.ContactId,
                                                            contact.DialId, null,
                                                            contact.ContactInformation.TargetHandler, null,
                                                            null,
                                                            contact.ContactInformation.TargetDestination.
                                                                Destination,
                                                            DateTime.Now.AddMinutes(action.RelativeDelay),
                                                            DateTime.Now.AddMinutes(action.RelativeDelay +
                                                                                    action.Validity),
                                                            action.DialingModeOverride, null,
                                                            resultContactState != ContactState.AgentUnavailable,
                                                            null, null);
                                }
                                else {
                                    // Same window and mode as the branch above, but with no
                                    // destination, so only the target handler is carried over.
                                    _engine.SuggestCallback(contact.ContactListId, contact.ContactId,
                                                            contact.DialId, null,
                                                            contact.ContactInformation.TargetHandler, null,
                                                            null, null,
                                                            DateTime.Now.AddMinutes(action.RelativeDelay),
                                                            DateTime.Now.AddMinutes(action.RelativeDelay +
                                                                                    action.Validity),
                                                            action.DialingModeOverride, null,
                                                            resultContactState != ContactState.AgentUnavailable,
                                                            null, null);
                                }
                            }
                            else {
                                // callback to the loosened target (in case of IM the destination is NULL)
                                _engine.SuggestCallback(contact.ContactListId, contact.ContactId,
                                                        contact.DialId, null, null, null, null, null,
                                                        DateTime.Now.AddMinutes(action.RelativeDelay),
                                                        DateTime.Now.AddMinutes(action.RelativeDelay +
                                                                                action.Validity),
                                                        action.DialingModeOverride, null,
                                                        resultContactState != ContactState.AgentUnavailable,
                                                        null, null);
                            }
                            // When LooseTarget is set, the handler and destination are both null,
                            // leaving the target open.
                            break;
                        // This action and SuggestHistoryEndDate make no engine call, yet the
                        // method still returns below without consulting the engine rules.
                        case QualificationAction.SuggestCallbackAgentId:
                            break;
                        case QualificationAction.SuggestDoNotRetry:
                            // A MaxDialAttempts of 0 or less turns the limit off. Otherwise the
                            // current attempt is counted: with MaxDialAttempts 5 and TotalDialed
                            // 4, 4 + 1 = 5 reaches the limit and the state becomes
                            // ExceededMaxDialAttempts.
                            if (activity.CallbackRule.MaxDialAttempts > 0 && 
                                (activity.CallbackRule.MaxDialAttempts <= contact.ContactInformation.TotalDialed + 1))
                            {
                                _engine.SuggestDoNotRetry(contact.ContactListId, contact.ContactId,
                                                            contact.DialId, ContactState.ExceededMaxDialAttempts, null,
                                                            resultContactState != ContactState.AgentUnavailable);
                            }
                            else {
                                // Below the limit, the mapped reason state is recorded instead.
                                _engine.SuggestDoNotRetry(contact.ContactListId, contact.ContactId,
                                                            contact.DialId, resultContactState, null,
                                                            resultContactState != ContactState.AgentUnavailable);
                            }
                            break;
                        case QualificationAction.SuggestHistoryEndDate:
                            break;
                        // Only a start time is given (now + RelativeDelay); Validity is not used
                        // by this action.
                        case QualificationAction.SuggestRetryAt:
                            _engine.SuggestRetryAt(contact.ContactListId, contact.ContactId, contact.DialId,
                                                   resultContactState,
                                                   DateTime.Now.AddMinutes(action.RelativeDelay),
                                                   action.DialingModeOverride, null,
                                                   resultContactState != ContactState.AgentUnavailable);
                            break;
                        // Same timing as SuggestRetryAt; the difference between the two lies in
                        // the engine methods.
                        case QualificationAction.SuggestRetryNotBefore:
                            _engine.SuggestRetryNotBefore(contact.ContactListId, contact.ContactId, contact.DialId,
                                                          resultContactState,
                                                          DateTime.Now.AddMinutes(action.RelativeDelay),
                                                          action.DialingModeOverride, null,
                                                          resultContactState != ContactState.AgentUnavailable);
                            break;
                        // A general callback with no handler or destination, using the same now +
                        // delay to now + delay + validity window.
                        case QualificationAction.SuggestCallback:
                            _engine.SuggestCallback(contact.ContactListId, contact.ContactId, contact.DialId,
                                                    null, null, null, null, null,
                                                    DateTime.Now.AddMinutes(action.RelativeDelay),
                                                    DateTime.Now.AddMinutes(action.RelativeDelay + action.Validity),
                                                    action.DialingModeOverride, null,
                                                    resultContactState != ContactState.AgentUnavailable, null, null);
                            break;
                    }
                    // Any non-null action ends processing here, whichever case of the switch ran.
                    return new DialDisconnectionDestinationPair(destination, disconnectReason);
                }
            }
            // ---------------------------------------------------------------------------------------------------
            _engine.Monitoring.Log(String.Format("{0} - No targeting callback rule available, processing dialer engine callback rules.", _engine.Id), "ContactNotReached");
            // affects campaigns not using derived callback rules:
            if (!contact.ContactReasonIsCallback) {
                // Only non-callback contacts reach this switch. Each case sets the state and takes
                // the matching settings rule, else a built-in default. The three numbers passed to
                // each default rule are left exactly as written.
                switch (disconnectReason) {
                        case DialDisconnectionReason.Fax:
                        resultContactState = ContactState.Fax;
                        // Settings is checked for null here, although the congestion test above
                        // has already read from it.
                        if (_engine.Settings != null && _engine.Settings.FaxRule != null) {
                            applicableRuleDefinition = _engine.Settings.FaxRule;
                        }

                        // default
                        if (applicableRuleDefinition == null) {
                            // Built when the settings define no fax rule, so a fax result always
                            // leads to a suggestion.
                            applicableRuleDefinition = new DialerSettings.DialerRuleDefinition("AllowRetryAfter",
                                                                                               120, 0, 0);
                        }
                        break;
                        /* console simulator fix
                         * this is a result of the console simulator if we have a
                         * directly dialable contact that in global search mode hits
                         * our congestion max number then mark them as do not repeat
                         */
                        case DialDisconnectionReason.ConsoleSimulatorInvalid:
                        // The congestion outcome always ends in DoNotRetry, with no settings rule
                        // able to override it.
                        resultContactState = ContactState.CongestedTone;
                        applicableRuleDefinition = new DialerSettings.DialerRuleDefinition("DoNotRetry",
                                                                                           0, 0, 0);
                             break;
                        case DialDisconnectionReason.Disturbed:
                            resultContactState = ContactState.DisturbedTone;
                        // applicableRuleDefinition is still null on entry to each case, so the
                        // default test reflects only this case's settings rule.
                        if (_engine.Settings != null && _engine.Settings.DisturbedRule != null) {
                            applicableRuleDefinition = _engine.Settings.DisturbedRule;
                        }

                        // default
                        if (applicableRuleDefinition == null)
                            applicableRuleDefinition = new DialerSettings.DialerRuleDefinition("DoNotRetry",
                                                                                               0, 0, 0);

                            break;
                        case DialDisconnectionReason.NoAnswer:
                            resultContactState = ContactState.NoAnswer;
                        if (_engine.Settings != null && _engine.Settings.NoAnswerRule != null) {
                            applicableRuleDefinition = _engine.Settings.NoAnswerRule;
                        }

                        // default
                        if (applicableRuleDefinition == null)
                            applicableRuleDefinition = new DialerSettings.DialerRuleDefinition("AllowRetryAfter",
                                                                                               120, 0, 0);
                            break;
                        case DialDisconnectionReason.AnsweringMachine:
                            resultContactState = ContactState.AnsweringMachine;
                        if (_engine.Settings != null && _engine.Settings.AnsweringMachineRule != null) {
                            applicableRuleDefinition = _engine.Settings.AnsweringMachineRule;
                        }

                        // default
                        if (applicableRuleDefinition == null)
                            applicableRuleDefinition = new DialerSettings.DialerRuleDefinition("AllowRetryAfter",
                                                                                               120, 0, 0);
                            break;
                        case DialDisconnectionReason.Busy:
                            resultContactState = ContactState.DialResultBusy;
                        if (_engine.Settings != null && _engine.Settings.BusyRule != null) {
                            applicableRuleDefinition = _engine.Settings.BusyRule;
                        }

                        // default
                        if (applicableRuleDefinition == null)
                            applicableRuleDefinition = new DialerSettings.DialerRuleDefinition("AllowRetryAt",
                                                                                               10, 0, 0);
                            break;
                        // This reason has no built-in default; without a configured rule no
                        // suggestion is made and the pair is simply returned.
                        case DialDisconnectionReason.ValidityEllapsed:
                            resultContactState = ContactState.ValidityTimeEllapsed;
                        if (_engine.Settings != null && _engine.Settings.ValidityEllapsedRule != null) {
                            applicableRuleDefinition = _engine.Settings.ValidityEllapsedRule;
                        }

                            break;
                        case DialDisconnectionReason.AgentUnavailable:
                            // agent qualification in normal dials/ no callback rule
                            if (string.IsNullOrEmpty(contact.Qualification)) {
                                resultContactState = ContactState.AgentUnavailable;
                            if (_engine.Settings != null && _engine.Settings.AgentUnavailableRule != null) {
                                applicableRuleDefinition = _engine.Settings.AgentUnavailableRule;
                            }

                            // default
                            if (applicableRuleDefinition == null)
                                applicableRuleDefinition = new DialerSettings.DialerRuleDefinition("AllowRetryAfter",
                                                                                                   60, 0, 3);
                            }


                            break;
                        case DialDisconnectionReason.Abandoned:
                            resultContactState = ContactState.Abandoned;
                        if (_engine.Settings != null && _engine.Settings.AbandonedRule != null) {
                            applicableRuleDefinition = _engine.Settings.AbandonedRule;
                        }

                        // default
                        if (applicableRuleDefinition == null)
                            applicableRuleDefinition = new DialerSettings.DialerRuleDefinition("AllowRetryAfter",
                                                                                               60, 0, 0);
                         break;
                        // Reasons without a case, including 0 when nothing was recorded, are only
                        // logged at Important level and produce no suggestion.
                        default:
                            _engine.Monitoring.Log(String.Format("Unknown disposition code {0}", disconnectReason), "ContactNotReached", MonitoringLevel.Important);
                            // Should'nt happen
                            break;
                }

                // Rule actions are matched as exact, case-sensitive strings; an unrecognised
                // action string makes no call.
                if (applicableRuleDefinition != null) {
                    switch (applicableRuleDefinition.Action) {
                        case "AllowRetryAfter":
                            // StartTime is read as minutes from now; EndTime is used only by the
                            // Callback action.
                            _engine.SuggestRetryNotBefore(contact.ContactListId, contact.ContactId, contact.DialId,
                                                          resultContactState,
                                                          DateTime.Now.AddMinutes(applicableRuleDefinition.StartTime),
                                                          applicableRuleDefinition.DialingModeOverride, null,
                                                          resultContactState != ContactState.AgentUnavailable);
                            break;
                        // Uses the same start time as AllowRetryAfter but calls SuggestRetryAt.
                        case "AllowRetryAt":
                            _engine.SuggestRetryAt(contact.ContactListId, contact.ContactId, contact.DialId,
                                                   resultContactState,
                                                   DateTime.Now.AddMinutes(applicableRuleDefinition.StartTime),
                                                   applicableRuleDefinition.DialingModeOverride, null,
                                                   resultContactState != ContactState.AgentUnavailable);
                            break;
                        case "DoNotRetry":
                            _engine.SuggestDoNotRetry(contact.ContactListId, contact.ContactId, contact.DialId,
                                                      resultContactState, null,
                                                      resultContactState != ContactState.AgentUnavailable);
                            break;
                        // The callback window runs from now + StartTime to now + EndTime minutes,
                        // with no handler or destination.
                        case "Callback":
                            _engine.SuggestCallback(contact.ContactListId, contact.ContactId, contact.DialId, null,
                                                    null, null, null, null,
                                                    DateTime.Now.AddMinutes(applicableRuleDefinition.StartTime),
                                                    DateTime.Now.AddMinutes(applicableRuleDefinition.EndTime),
                                                    applicableRuleDefinition.DialingModeOverride, null,
                                                    resultContactState != ContactState.AgentUnavailable, null, null);
                            break;
                    }
                }
                // Returned whether or not a rule was applied.
                return new DialDisconnectionDestinationPair(destination, disconnectReason);
            }
            else {
                // CONTACT CALLBACK ----------

                // apply configured callback rule
                if (_engine.Settings != null && _engine.Settings.CallbackRule != null) {
                    // Callback contacts ignore the per-reason rules and use only the settings'
                    // callback rule or the default below.
                    applicableRuleDefinition = _engine.Settings.CallbackRule;
                }

                // default dialer engine callback rule
                if (applicableRuleDefinition == null) {
                    // Default used when the settings hold no callback rule, so a callback contact
                    // normally gets a new callback.
                    applicableRuleDefinition = new DialerSettings.DialerRuleDefinition("Callback", 60, 75, 3);
                }

                // SKILLED AGENT QUALIFICATION - suppress engine callback rule ----------------------
                if (disconnectReason == DialDisconnectionReason.AgentUnavailable
                    && (!string.IsNullOrEmpty(contact.Qualification) || contact.SearchMode))
                {
                    // Clearing the rule suppresses any suggestion for agent-unavailable results
                    // with a qualification or search mode. This path is reached when the derived
                    // rule gave no action or was absent, and the early return did not apply.
                    applicableRuleDefinition = null;
                }
                // ---------------------------------------------------------------------------------

                // apply callback
                if (applicableRuleDefinition != null) {
                // The same action strings as the non-callback switch are handled, but Callback
                // here keeps the original target.
                switch (applicableRuleDefinition.Action) {
                        case "AllowRetryAfter":
                        _engine.SuggestRetryNotBefore(contact.ContactListId, contact.ContactId, contact.DialId,
                                                          resultContactState,
                                                          DateTime.Now.AddMinutes(applicableRuleDefinition.StartTime),
                                                          applicableRuleDefinition.DialingModeOverride, null,
                                                          resultContactState != ContactState.AgentUnavailable);
                        break;
                        case "AllowRetryAt":
                        _engine.SuggestRetryAt(contact.ContactListId, contact.ContactId, contact.DialId,
                                                   resultContactState,
                                                   DateTime.Now.AddMinutes(applicableRuleDefinition.StartTime),
                                                   applicableRuleDefinition.DialingModeOverride, null,
                                                   resultContactState != ContactState.AgentUnavailable);
                        break;
                        case "DoNotRetry":
                        _engine.SuggestDoNotRetry(contact.ContactListId, contact.ContactId, contact.DialId,
                                                      resultContactState, null,
                                                      resultContactState != ContactState.AgentUnavailable);
                        break;
                        case "Callback":
                        /* 
                         * callback at original targeted destination
                         */
                        if (contact.ContactInformation.TargetDestination != null
                            && !string.IsNullOrEmpty(contact.ContactInformation.TargetDestination.Destination))
                        {
                            // With an empty handler the rule's dialing mode override is kept; the
                            // empty handler value is still passed through.
                            if (string.IsNullOrEmpty(contact.ContactInformation.TargetHandler)) {
                                _engine.SuggestCallback(contact.ContactListId, contact.ContactId, contact.DialId, null,
                                                        contact.ContactInformation.TargetHandler, null, null,
                                                        contact.ContactInformation.TargetDestination.Destination,
                                                        DateTime.Now.AddMinutes(applicableRuleDefinition.StartTime),
                                                        DateTime.Now.AddMinutes(applicableRuleDefinition.EndTime),
                                                        applicableRuleDefinition.DialingModeOverride, null,
                                                        resultContactState != ContactState.AgentUnavailable, null, null);
                            }
                            else {
                                // With a named handler the rule's dialing mode is replaced by
                                // DialingMode.Direct, cast to the integer the engine call takes.
                                _engine.SuggestCallback(contact.ContactListId, contact.ContactId, contact.DialId, null,
                                                        contact.ContactInformation.TargetHandler, null, null,
                                                        contact.ContactInformation.TargetDestination.Destination,
                                                        DateTime.Now.AddMinutes(applicableRuleDefinition.StartTime),
                                                        DateTime.Now.AddMinutes(applicableRuleDefinition.EndTime),
                                                        (int)DialingMode.Direct, null,
                                                        resultContactState != ContactState.AgentUnavailable, null, null);
                            }
                        } // callback on any original targeted handler
                        else {
                            // Without a target destination the destination argument is null, and
                            // the same handler-based choice of dialing mode applies.
                            if (string.IsNullOrEmpty(contact.ContactInformation.TargetHandler)) {
                                _engine.SuggestCallback(contact.ContactListId, contact.ContactId, contact.DialId, null,
                                                        contact.ContactInformation.TargetHandler, null, null, null,
                                                        DateTime.Now.AddMinutes(applicableRuleDefinition.StartTime),
                                                        DateTime.Now.AddMinutes(applicableRuleDefinition.EndTime),
                                                        applicableRuleDefinition.DialingModeOverride, null,
                                                        resultContactState != ContactState.AgentUnavailable, null, null);
                            }
                            else {
                                _engine.SuggestCallback(contact.ContactListId, contact.ContactId, contact.DialId, null,
                                                        contact.ContactInformation.TargetHandler, null, null, null,
                                                        DateTime.Now.AddMinutes(applicableRuleDefinition.StartTime),
                                                        DateTime.Now.AddMinutes(applicableRuleDefinition.EndTime),
                                                        (int)DialingMode.Direct, null,
                                                        resultContactState != ContactState.AgentUnavailable, null, null);
                            }
                        }

                        break;
                }
                }

                // The returned pair carries the loop's destination, not the callback target used
                // above.
                return new DialDisconnectionDestinationPair(destination, disconnectReason);
            }
        }
    }
}
