/*
 * Decides whether the supervisor behind an agent state may view an item named by a source id of
 * the form "type_id", optionally limited to one level of detail. The public overloads fill in
 * missing arguments and reach the four-argument-plus-trace method, which splits the id, parses the
 * target type and level, and then combines two checks. The first check asks the admin layer for a
 * supervisor read right on the target. The second scans the state's view restrictions in order.
 * Results are cached in the state's AllowedViews dictionary under a lock on that dictionary,
 * except when a trace is supplied.
 */
using System;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer.Diagnostics;
using static Belnolia.Applications.ClientApp;

namespace Belnolia.Applications
{
    /// <summary>
    /// Holds only static checks; the state they read and write lives in the AgentStateMachine
    /// passed in.
    /// </summary>
    class SupCheckFilter
    {
        #region constructors

        /// <summary>
        /// Every member is static, so an instance carries no state.
        /// </summary>
        public SupCheckFilter()
        {
        }

        #endregion

        #region instance methods

        #region static functions

        /// <summary>
        /// Checks a view with no information level and no trace, so only the read right and
        /// whole-item restrictions are evaluated.
        /// </summary>
        public static bool IsAllowed(AdminAccess adminAccess, AgentStateMachine state, string sourceId)
        {
            return IsAllowed(adminAccess, state, sourceId, null, null);
        }

        #endregion

        /// <summary>
        /// Same as the full check without tracing, so the result is cached and a cached result is
        /// returned directly.
        /// </summary>
        public static bool IsAllowed(AdminAccess adminAccess, AgentStateMachine state, string sourceId, string information)
        {
            return IsAllowed(adminAccess, state, sourceId, information, null);
        }

        /// <summary>
        /// With a trace, the cache is only reported and never used or filled, so each call
        /// re-evaluates and logs every step.
        /// </summary>
        public static bool IsAllowed(AdminAccess adminAccess, AgentStateMachine state, string sourceId, string information, IMonitoring trace)
        {
            // Ids without an underscore are not restricted at all and return true before the cache
            // is touched.
            int sepIndex = sourceId.IndexOf('_');
            if (sepIndex < 0)
                return true;

            RestrictionTargetType targetType;
            string targetId;
            RestrictionInformationLevel infoLevel = RestrictionInformationLevel.None;

            // Key combines source id and level, with "*" when no level is given; "Queue_Q1"
            // without information becomes "Queue_Q1*", and with "@@Remarks" becomes
            // "Queue_Q1@@Remarks".
            string allowedViewKey = sourceId + (information ?? "*");
            // The lock covers lookup, evaluation and insertion, so concurrent callers on the same
            // state see one consistent entry per key.
            lock (state.AllowedViews)
            {
                // On a hit with a trace, the cached value is only logged and control falls through
                // to a fresh evaluation.
                if (state.AllowedViews.ContainsKey(allowedViewKey))
                {
                    if (trace != null)
                    {
                        trace.Log("Cache entry found for " + allowedViewKey + ", would return " + state.AllowedViews[allowedViewKey].ToString(), "AllowedView", MonitoringLevel.Debug);
                    }
                    else
                    {
                        return state.AllowedViews[allowedViewKey];
                    }
                }

                try
                {
                    // The prefix before the first underscore names the target type;
                    // "Supervisors_42" gives type "Agent" and id "42".
                    string targetTypeS = sourceId.Substring(0, sepIndex);
                    if (sourceId.Substring(0, sepIndex).Equals("Supervisors"))
                    {
                        targetTypeS = "Agent";
                    }

                    // Parsing ignores case; an unknown type name throws and is handled by the
                    // catch below.
                    targetType = (RestrictionTargetType)Enum.Parse(typeof(RestrictionTargetType), targetTypeS, true);
                    targetId = sourceId.Substring(sepIndex + 1);
                    // A null or empty level leaves infoLevel at None, which skips the restriction
                    // scan later.
                    if (!string.IsNullOrEmpty(information))
                    {
                        // A "@@" prefix is stripped before parsing, and "@@Remarks" and
                        // "@@Message" both map to RemarkOnly.
                        if (information.StartsWith("@@"))
                        {
                            if (information.Equals("@@Remarks") || information.Equals("@@Message"))
                                infoLevel = RestrictionInformationLevel.RemarkOnly;
                            else
                                infoLevel = (RestrictionInformationLevel)Enum.Parse(typeof(RestrictionInformationLevel), information.Substring(2), true);
                        }
                        else
                            infoLevel = (RestrictionInformationLevel)Enum.Parse(typeof(RestrictionInformationLevel), information, true);
                    }

                    if (trace != null)
                        trace.Log("TargetType:" + targetType.ToString() + " TargetId:" + targetId + " InfoLevel:" + infoLevel.ToString(), "AllowedView", MonitoringLevel.Debug);
                }
                catch (Exception ex)
                {
                    // Any parse failure lets the view through and leaves the cache untouched, so
                    // the same bad id is parsed again on each call.
                    if (trace != null)
                        trace.Log(ex.Message, "AllowedView", MonitoringLevel.Debug);
                    return true;
                }

                // The read right is always required; restrictions are consulted only when a level
                // was requested, and the && skips them when the read right fails.
                bool isAllowed = IsAllowed(adminAccess, state.AgentID, targetType, targetId)
                    && (infoLevel == RestrictionInformationLevel.None || IsAllowed(adminAccess, state.ViewRestrictions, targetType, targetId, infoLevel, trace));
                if (trace != null)
                {
                    trace.Log("Returning " + isAllowed.ToString(), "AllowedView", MonitoringLevel.Debug);
                }
                else
                {
                    // Only untraced results are cached; any exception from Add is ignored so the
                    // computed value is still returned.
                    try
                    {
                        state.AllowedViews.Add(allowedViewKey, isAllowed);
                    }
                    catch
                    { }
                }

                return isAllowed;
            }
        }

        /// <summary>
        /// Looks up the target object and asks for the supervisor read right; a null answer counts
        /// as denied.
        /// </summary>
        private static bool IsAllowed(AdminAccess adminAccess, string userId, RestrictionTargetType targetType, string targetId)
        {
            AdminObject ao = adminAccess.GetObject(targetType, targetId);
            if (ao != null)
                return adminAccess.HasSupervisorReadRight(userId, ao) ?? false;

            // A missing object is written to the diagnostics trace and treated as not allowed.
            System.Diagnostics.Trace.WriteLine(string.Format("Could not get object with id {0} and type {1}", targetId, targetType), "Supervision");
            return false;
        }

        /// <summary>
        /// Walks the restrictions in array order and returns the first decisive match, so earlier
        /// entries take precedence. With level None, an AllInformation entry decides, unless an
        /// earlier matching entry was allowed. With a concrete level, the first matching entry
        /// whose level bits contain the requested bits decides. An empty or null array allows
        /// everything.
        /// </summary>
        internal static bool IsAllowed(AdminAccess adminAccess, ViewRestriction[] restrictions, RestrictionTargetType targetType, string targetId, RestrictionInformationLevel informationLevel, IMonitoring trace)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("{0} {1} {2}", targetType, targetId, informationLevel), "ViewRestrictions-----");

            // Set when any restriction matched the target but did not decide the result; used
            // after the loop.
            bool atLeastOneRestrictionHasApplied = false;
            // Set only on the None path once a matching entry is allowed, which stops later
            // AllInformation entries from returning.
            bool positiveViewRestriction = false;

            if (restrictions == null || restrictions.Length == 0)
                return true;

            for (int i = 0; i < restrictions.Length; i++)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("{0} {1}", restrictions[i].TargetTypeValue, restrictions[i].IncludeChildren), "ViewRestrictions+++++");

                // Type None is a wildcard, and Activity or Dialing restrictions also cover
                // InboundActivity targets.
                if ((restrictions[i].TargetTypeValue == RestrictionTargetType.None || restrictions[i].TargetTypeValue == targetType) ||
                    (restrictions[i].TargetTypeValue == RestrictionTargetType.Activity && targetType == RestrictionTargetType.InboundActivity) ||
                    (restrictions[i].TargetTypeValue == RestrictionTargetType.Dialing && targetType == RestrictionTargetType.InboundActivity))
                {
                    // An empty restriction target id matches every target of the type, and ids
                    // compare without regard to case.
                    if (string.IsNullOrEmpty(restrictions[i].TargetId) || restrictions[i].TargetId.Equals(targetId, StringComparison.OrdinalIgnoreCase))
                    {
                        if (informationLevel == RestrictionInformationLevel.None)
                        {
                            if (!positiveViewRestriction && restrictions[i].InformationLevelValue == RestrictionInformationLevel.AllInformation)
                            {
                                if (trace != null)
                                    trace.Log("Match found at " + i.ToString(), "AllowedView", MonitoringLevel.Debug);
                                return restrictions[i].Allowed;
                            }

                            if (restrictions[i].Allowed)
                                positiveViewRestriction = true;
                        }
                        else
                        {
                            // Bit test: the entry decides only if its level contains every bit of
                            // the requested level; partial overlap just marks the entry as
                            // applied.
                            if ((restrictions[i].InformationLevelValue & informationLevel) == informationLevel)
                            {
                                System.Diagnostics.Trace.WriteLine(string.Format("{0}", restrictions[i].Allowed), "ViewRestrictions>>>>>>");
                                return restrictions[i].Allowed;
                            }
                        }

                        atLeastOneRestrictionHasApplied = true;
                    }
                }
                else if (restrictions[i].TargetTypeValue == RestrictionTargetType.Team && restrictions[i].IncludeChildren)
                {
                    bool filterMatch = true;
                    if (!string.IsNullOrEmpty(restrictions[i].TargetId))
                    {
                        filterMatch = false;
                        if (targetType == RestrictionTargetType.Agent)
                        {
                            // Agent membership is tested against the agent's team list, ignoring
                            // case.
                            Agent ag = adminAccess.GetAgent(targetId);
                            if (ag != null)
                            {
                                for (int j = 0; j < ag.AgentTeams.Count; j++)
                                {
                                    if (ag.AgentTeams[j].TeamId.Equals(restrictions[i].TargetId, StringComparison.OrdinalIgnoreCase))
                                    {
                                        filterMatch = true;
                                        break;
                                    }
                                }
                            }
                        }
                        else if (targetType == RestrictionTargetType.Queue)
                        {
                            // Queue membership is tested against the team's cross points with
                            // case-sensitive equality.
                            Team tm = adminAccess.GetTeam(restrictions[i].TargetId);
                            if (tm != null)
                            {
                                for (int j = 0; j < tm.CrossPoints.Count; j++)
                                {
                                    if (tm.CrossPoints[j].QueueId.Equals(targetId))
                                    {
                                        filterMatch = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (filterMatch)
                    {
                        if (informationLevel == RestrictionInformationLevel.None)
                        {
                            if (!positiveViewRestriction && restrictions[i].InformationLevelValue == RestrictionInformationLevel.AllInformation)
                            {
                                return restrictions[i].Allowed;
                            }

                            if (restrictions[i].Allowed)
                                positiveViewRestriction = true;
                        }
                        else
                        {
                            if ((restrictions[i].InformationLevelValue & informationLevel) == informationLevel)
                            {
                                System.Diagnostics.Trace.WriteLine(string.Format("{0}", restrictions[i].Allowed), "ViewRestrictions>>>>>>");
                                return restrictions[i].Allowed;
                            }
                        }

                        atLeastOneRestrictionHasApplied = true;
                    }
                }
                else if (restrictions[i].TargetTypeValue == RestrictionTargetType.Supervisors && restrictions[i].IncludeChildren)
                {
                    bool filterMatch = true;
                    if (!string.IsNullOrEmpty(restrictions[i].UserId))
                    {
                        filterMatch = false;
                        Agent ag = adminAccess.GetAgent(restrictions[i].UserId);
                        if (ag != null)
                        {

                            if (targetType == RestrictionTargetType.Agent)
                            {
                                Agent ag2 = adminAccess.GetAgent(targetId);
                                if (ag2 != null)
                                {
                                    // An agent target matches when it shares at least one team
                                    // with the restriction's user; the outer condition stops once
                                    // a match is found.
                                    for (int j = 0; j < ag.AgentTeams.Count && !filterMatch; j++)
                                    {
                                        for (int k = 0; k < ag2.AgentTeams.Count; k++)
                                        {
                                            if (ag2.AgentTeams[k].TeamId.Equals(ag.AgentTeams[j].TeamId))
                                            {
                                                filterMatch = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            else if (targetType == RestrictionTargetType.Queue)
                            {
                                // A queue target matches when any of the user's teams has a cross
                                // point for that queue.
                                for (int j = 0; j < ag.AgentTeams.Count && !filterMatch; j++)
                                {
                                    for (int k = 0; k < ag.AgentTeams[j].Team.CrossPoints.Count; k++)
                                    {
                                        if (ag.AgentTeams[j].Team.CrossPoints[k].QueueId.Equals(targetId))
                                        {
                                            filterMatch = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (filterMatch)
                    {
                        if (informationLevel == RestrictionInformationLevel.None)
                        {
                            if (!positiveViewRestriction && restrictions[i].InformationLevelValue == RestrictionInformationLevel.AllInformation)
                            {
                                return restrictions[i].Allowed;
                            }

                            if (restrictions[i].Allowed)
                                positiveViewRestriction = true;
                        }
                        else
                        {
                            if ((restrictions[i].InformationLevelValue & informationLevel) == informationLevel)
                            {
                                System.Diagnostics.Trace.WriteLine(string.Format("{0}", restrictions[i].Allowed), "ViewRestrictions>>>>>>");
                                return restrictions[i].Allowed;
                            }
                        }

                        atLeastOneRestrictionHasApplied = true;
                    }
                }
                else if (restrictions[i].TargetTypeValue == RestrictionTargetType.Campaign && restrictions[i].IncludeChildren && targetType == RestrictionTargetType.InboundActivity)
                {
                    bool filterMatch = true;
                    if (!string.IsNullOrEmpty(restrictions[i].TargetId))
                    {
                        filterMatch = false;
                        Campaign ib = adminAccess.GetCampaign(restrictions[i].TargetId);
                        if (ib != null)
                        {
                            System.Collections.Generic.List<InboundActivity> checkActs = ib.InboundActivities;

                            if (checkActs != null)
                            {
                                for (int i2 = 0; i2 < checkActs.Count; i2++)
                                {
                                    if (checkActs[i2].Id.Equals(targetId, StringComparison.OrdinalIgnoreCase))
                                    {
                                        filterMatch = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (filterMatch)
                    {
                        if (informationLevel == RestrictionInformationLevel.None)
                        {
                            if (!positiveViewRestriction && restrictions[i].InformationLevelValue == RestrictionInformationLevel.AllInformation)
                            {
                                return restrictions[i].Allowed;
                            }

                            if (restrictions[i].Allowed)
                                positiveViewRestriction = true;
                        }
                        else
                        {
                            // This branch tests the level through the restriction's integer
                            // InformationLevel field rather than InformationLevelValue.
                            if ((restrictions[i].InformationLevel & (int)informationLevel) == (int)informationLevel)
                            {
                                System.Diagnostics.Trace.WriteLine(string.Format("{0}", restrictions[i].Allowed), "ViewRestrictions>>>>>>");
                                return restrictions[i].Allowed;
                            }
                        }

                        atLeastOneRestrictionHasApplied = true;
                    }
                }
                else if (restrictions[i].TargetTypeValue == RestrictionTargetType.Campaign && restrictions[i].IncludeChildren && targetType == RestrictionTargetType.OutboundActivity)
                {
                    bool filterMatch = true;
                    if (!string.IsNullOrEmpty(restrictions[i].TargetId))
                    {
                        filterMatch = false;
                        Campaign ob = adminAccess.GetCampaign(restrictions[i].TargetId);
                        if (ob != null)
                        {
                            System.Collections.Generic.List<OutboundActivity> checkActs = ob.OutboundActivities;

                            if (checkActs != null)
                            {
                                for (int i2 = 0; i2 < checkActs.Count; i2++)
                                {
                                    if (checkActs[i2].Id.Equals(targetId, StringComparison.OrdinalIgnoreCase))
                                    {
                                        filterMatch = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (filterMatch)
                    {
                        if (informationLevel == RestrictionInformationLevel.None)
                        {
                            if (!positiveViewRestriction && restrictions[i].InformationLevelValue == RestrictionInformationLevel.AllInformation)
                            {
                                return restrictions[i].Allowed;
                            }

                            if (restrictions[i].Allowed)
                                positiveViewRestriction = true;
                        }
                        else
                        {
                            if ((restrictions[i].InformationLevelValue & informationLevel) == informationLevel)
                            {
                                System.Diagnostics.Trace.WriteLine(string.Format("{0}", restrictions[i].Allowed), "ViewRestrictions>>>>>>");
                                return restrictions[i].Allowed;
                            }
                        }

                        atLeastOneRestrictionHasApplied = true;
                    }
                }
            }

            // With a concrete level, positiveViewRestriction is still false here, so any matched
            // but non-deciding entry denies; with level None, or with no matching entry, the view
            // is allowed.
            if (informationLevel != RestrictionInformationLevel.None)
            {
                if (atLeastOneRestrictionHasApplied && !positiveViewRestriction)
                {
                    return false;
                }
            }

            return true;
        }

        #endregion
    }
}
