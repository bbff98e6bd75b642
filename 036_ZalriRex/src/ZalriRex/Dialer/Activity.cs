/*
 * Wraps one configured outbound activity for a shared DialerEngine. Update copies the admin
 * settings into private fields, while live state is fetched on each access from the ActivityEngine
 * that the main engine keeps under this activity's Id. Mode and pause queries first consult the
 * cached planning for the current time, and a DialingMode planning action there overrides the
 * configured mode. CheckOverDialWork turns agent and call counts into a number of new dials,
 * capped by abandon-rate and per-agent limits. MaxNewDialingLines reports how many more lines the
 * location and activity limits leave.
 */
namespace ZalriRex.Dialer {
    public class Activity {
        /// <summary>
        /// Reported by CheckOverDialWork to name the last cap that lowered the dial count; None
        /// when no cap applied.
        /// </summary>
        public enum RestrictionReason {
            None,
            AbandonRate,
            MaxDialPerAgent
        }

        private System.String id;
        private ZalriRex.MediaType media;
        private System.String queueId;
        private System.String description;
        private ZalriRex.Admin.DialingMode mode;
        private System.Boolean paused;
        private System.String locationId;
        private System.Int32 lines;
        private System.Int32 maxDialPerAgent;
        private System.Int32 dialPerAgent;
        private ZalriRex.AbandonRateMode abandonRateMode;
        private System.Int32 maxAbandons;
        private System.Int32 targetAbandons;
        /// <summary>
        /// Owner engine and the registry from which Engine looks up this activity's ActivityEngine,
        /// so it must be set before any member that reaches Engine is read.
        /// </summary>
        private DialerEngine mainEngine;
        /// <summary>
        /// Last monitoring line written by CheckOverDialWork; a line is logged only when it differs
        /// from this one, so unchanged calculations are not repeated in the log.
        /// </summary>
        private System.String lastLog = System.String.Empty;
        /// <summary>
        /// Counts dials since the last wrap; DialCounterIncrement resets it at the engine's
        /// MaxDialCounter, and DialingAllowed compares it against the engine's InitialProfit.
        /// </summary>
        private System.Int32 dialCounter = 0;

        public Activity(AdminDialingGroup.AdminDialingGroupActivity adminActivity,
            DialerEngine mainEngine) {
            // Update runs before mainEngine is assigned and only touches the fields and the static
            // monitor. Because the fields start at their defaults, any non-default setting counts
            // as a change here, and the update is logged.
            this.Update(adminActivity);
            this.mainEngine = mainEngine;
        }

        /// <summary>
        /// These forwarding members dereference Engine without a null check, unlike the members
        /// further down, so they throw NullReferenceException when no engine is registered for the
        /// Id.
        /// </summary>
        public System.DateTime LastDialingGroupCheck {
            get => this.Engine.LastDialingGroupCheck;
            set => this.Engine.LastDialingGroupCheck = value;
        }

        public System.String Warning { get => this.Engine.Warning; }

        public void SetWarning(System.String strWarning, System.Boolean notify) =>
            this.Engine.SetWarning(strWarning, notify);

        public void SetAlertLevel(System.Int32 level) => this.Engine.AlertLevel = level;

        /// <summary>
        /// Looked up afresh on every access, so each read sees the engine currently registered
        /// under Id; the callers below copy it into a local so they null-check and use one
        /// instance.
        /// </summary>
        private ActivityEngine Engine { get => this.mainEngine.GetActivityEngine(this.Id); }

        public System.String Id { get => this.id; }

        /// <summary>
        /// A MaxDialCounter of 0 disables the limit. Otherwise dialing is allowed while the
        /// wrapping counter is below InitialProfit; e.g. MaxDialCounter 10 and InitialProfit 4
        /// allow counts 0 to 3 and block 4 to 9 until the counter wraps.
        /// </summary>
        public System.Boolean DialingAllowed {
            get => this.mainEngine.MaxDialCounter == 0 || this.dialCounter < this.Engine.InitialProfit;
        }

        public System.Boolean Paused {
            get {
                // Planning for the current moment takes precedence over both the configured mode
                // and the paused flag.
                ZalriRex.Admin.ClosedAction action = this.mainEngine.Admin.CheckCachedPlanning(this.Id, System.DateTime.Now);
                // A Pause action pauses regardless of the configured settings.
                if (action != null
                    && action.OutboundClosingActionValue == ZalriRex.Admin.OutboundClosingAction.Pause) return true;
                else {
                    // A DialingMode action whose Param parses to Closed pauses. With any other
                    // mode in Param, the configured mode is ignored and only the paused flag
                    // decides. Param must be an integer string, or Int32.Parse throws.
                    if (action != null
                        && action.OutboundClosingActionValue == ZalriRex.Admin.OutboundClosingAction.DialingMode) {
                        if (System.Int32.Parse(action.Param) == (System.Int32) ZalriRex.Admin.DialingMode.Closed)
                            return true;
                    }
                    else {
                        // With no planning action, or one of another kind, a configured mode of
                        // Closed counts as paused.
                        if (this.mode == ZalriRex.Admin.DialingMode.Closed)
                            return true;
                    }

                    // Otherwise the flag copied by Update decides.
                    return this.paused;
                }
            }
        }

        public System.Boolean IsUnattendedDialing {
            get {
                // As in the other mode queries, a DialingMode planning action replaces the
                // configured mode entirely. Both PowerDialing and UnattendedDialing count as
                // unattended.
                ZalriRex.Admin.ClosedAction action = this.mainEngine.Admin.CheckCachedPlanning(this.Id, System.DateTime.Now);
                if (action != null
                    && action.OutboundClosingActionValue == ZalriRex.Admin.OutboundClosingAction.DialingMode)
                    return System.Int32.Parse(action.Param) == (System.Int32) ZalriRex.Admin.DialingMode.PowerDialing
                        || System.Int32.Parse(action.Param) ==
                        (System.Int32) ZalriRex.Admin.DialingMode.UnattendedDialing;
                else
                    return this.mode == ZalriRex.Admin.DialingMode.PowerDialing
                        || this.mode == ZalriRex.Admin.DialingMode.UnattendedDialing;
            }
        }

        public ZalriRex.MediaType Media { get => this.media; }

        public System.String QueueId { get => this.queueId; }

        public System.String LocationId { get => this.locationId; }

        public System.Boolean IsPredictive {
            get {
                // True only for TracDialing, the mode whose branch in CheckOverDialWork also
                // counts agents predicted to become ready.
                ZalriRex.Admin.ClosedAction action = this.mainEngine.Admin.CheckCachedPlanning(this.Id, System.DateTime.Now);
                if (action != null && action.OutboundClosingActionValue == ZalriRex.Admin.OutboundClosingAction.DialingMode)
                    return System.Int32.Parse(action.Param) ==
                        (System.Int32) ZalriRex.Admin.DialingMode.TracDialing;
                else
                    return this.mode == ZalriRex.Admin.DialingMode.TracDialing;
            }
        }

        public System.Boolean IsRestrictedPower {
            get {
                // Tests AutoDialing, taken from the planning override when one applies and from
                // the configured mode otherwise.
                ZalriRex.Admin.ClosedAction action = this.mainEngine.Admin.CheckCachedPlanning(this.Id, System.DateTime.Now);
                if (action != null
                    && action.OutboundClosingActionValue == ZalriRex.Admin.OutboundClosingAction.DialingMode)
                    return System.Int32.Parse(action.Param) ==
                        (System.Int32) ZalriRex.Admin.DialingMode.AutoDialing;
                else
                    return this.mode == ZalriRex.Admin.DialingMode.AutoDialing;
            }
        }

        public System.Boolean IsProgressiveDialing {
            get {
                ZalriRex.Admin.ClosedAction ca = null;
                // Closed is included, so a closed activity reports true here as well as reporting
                // Paused.
                ca = this.MainDialerEngine.Admin.CheckCachedPlanning(this.id, System.DateTime.Now);
                if (ca != null && ca.OutboundClosingActionValue == ZalriRex.Admin.OutboundClosingAction.DialingMode) {
                    return System.Int32.Parse(ca.Param) == (System.Int32) ZalriRex.Admin.DialingMode.ManualDialing
                        || System.Int32.Parse(ca.Param) ==
                        (System.Int32) ZalriRex.Admin.DialingMode.PersonalPreviewDialing
                        || System.Int32.Parse(ca.Param) ==
                        (System.Int32) ZalriRex.Admin.DialingMode.QueuePreviewDialing
                        || System.Int32.Parse(ca.Param) == (System.Int32) ZalriRex.Admin.DialingMode.Closed;
                }
                else
                    return this.mode == ZalriRex.Admin.DialingMode.ManualDialing
                        || this.mode == ZalriRex.Admin.DialingMode.PersonalPreviewDialing
                        || this.mode == ZalriRex.Admin.DialingMode.QueuePreviewDialing
                        || this.mode == ZalriRex.Admin.DialingMode.Closed;
            }
        }

        public ZalriRex.Admin.DialingMode DialMode {
            get {
                // The effective mode: the planning Param cast back to the enum when a DialingMode
                // action applies, otherwise the configured mode.
                ZalriRex.Admin.ClosedAction ca = this.MainDialerEngine.Admin.CheckCachedPlanning(this.id,
                    System.DateTime.Now);
                if (ca != null && ca.OutboundClosingActionValue == ZalriRex.Admin.OutboundClosingAction.DialingMode) {
                    return (ZalriRex.Admin.DialingMode) System.Int32.Parse(ca.Param);
                }
                else
                    return this.mode;
            }
        }

        public System.Boolean NeedsProgressiveDialing {
            get {
                // The global setting wins over the engine, and with no engine registered the
                // answer is false.
                if (this.mainEngine.DialerSettings.NeverNeedsProgressive) {
                    return false;
                }
                else {
                    ActivityEngine actEngine = this.Engine;
                    if (actEngine != null) {
                        return actEngine.ProgressiveDialingNeeded;
                    }
                    else return false;
                }
            }
        }

        public System.Int32 AvgDialingDuration {
            get {
                // Returns -1 when no engine is registered, so callers can tell a missing value
                // from a measured average.
                ActivityEngine actEngine = this.Engine;
                if (actEngine != null) {
                    return actEngine.GetAvgDialingDuration();
                }
                else return -1;
            }
        }

        public System.Double CongestionsPercentageMovingAverage {
            get {
                // No engine gives 0, which cannot be told apart from a measured zero percentage.
                ActivityEngine actEngine = this.Engine;
                if (actEngine != null) {
                    return actEngine.GetCongestionsPercentageMovingAverage();
                }
                else return 0;
            }
        }

        public System.String Description { get => this.description; }

        public DialerEngine MainDialerEngine { get => this.mainEngine; }

        public System.Int32 LinesInUse {
            get {
                System.Int32 linesInUse;
                // Any exception from the lookup or the engine, including a missing engine, yields
                // 0 lines in use.
                try {
                    linesInUse = this.Engine.LinesInUse;
                } catch {
                    linesInUse = 0;
                }
                return linesInUse;
            }
        }

        /// <summary>
        /// Takes the smallest of three limits: location outbound lines, location total lines and
        /// this activity's own lines, each minus the lines already used at that level. A negative
        /// setting leaves that level unlimited. The result can be negative when usage exceeds a
        /// limit.
        /// </summary>
        public System.Int32 MaxNewDialingLines {
            get {
                // MinValue marks that no limit has been taken yet; limited records whether any
                // location limit applied.
                System.Int32 maxToDial = System.Int32.MinValue;
                System.Boolean limited = false;
                ZalriRex.Admin.Location location = this.mainEngine.Admin.GetLocation(this.locationId);
                limited = false;
                // Example: MaxOutLines 10 with 4 outbound lines in use leaves 6.
                if (location != null && location.MaxOutLines >= 0) {
                    maxToDial = location.MaxOutLines;
                    maxToDial -= this.mainEngine.GetOutboundLinesInUse(location.Id);
                    limited = true;
                }

                if (location != null && location.MaxLines >= 0) {
                    System.Int32 count = location.MaxLines;
                    count -= this.mainEngine.GetLinesInUse(location.Id);
                    // No count can be below MinValue, so the second test is what adopts the first
                    // limit found. Example: MaxLines 8 with 5 in use gives 3, which beats the 6
                    // above.
                    if (count < maxToDial || maxToDial == System.Int32.MinValue) maxToDial = count;
                    limited = true;
                }

                // Activity limit, e.g. 20 lines with 12 in use leaves 8, so the running example
                // returns the smaller value, 3.
                if (this.lines >= 0) {
                    System.Int32 empty = (this.lines - this.Engine.LinesInUse);
                    if (limited) {
                        if (empty < maxToDial) {
                            return empty;
                        }
                        else {
                            return maxToDial;
                        }
                    }
                    else {
                        return empty;
                    }
                }
                else {
                    if (limited) return maxToDial;
                    else {
                        // No level sets a limit.
                        return System.Int32.MaxValue;
                    }
                }
            }
        }

        /// <summary>
        /// Forwarded to the engine; returns 0 when none is registered.
        /// </summary>
        public System.Single PredictedConnected(System.String dialGroup, System.Int32 predictTime) {
            ActivityEngine actEngine = this.Engine;
            if (actEngine != null) {
                return actEngine.PredictedConnected(dialGroup, predictTime);
            }
            else return 0;
        }

        /// <summary>
        /// Forwarded to the engine; returns 0 when none is registered.
        /// </summary>
        public System.Int32 LockedConnectedOrProgressing(System.String dialGroup) {
            ActivityEngine actEngine = this.Engine;
            if (actEngine != null) {
                return actEngine.LockedConnectedOrProgressing(dialGroup);
            }
            else return 0;
        }

        /// <summary>
        /// Returns a new empty list rather than null when no engine is registered.
        /// </summary>
        public System.Collections.Generic.List<Contact> LockedConnectedOrProgressingDetails(
            System.String dialGroup) {
            ActivityEngine actEngine = this.Engine;
            if (actEngine != null) {
                return actEngine.LockedConnectedOrProgressingDetails(dialGroup);
            }
            else return new System.Collections.Generic.List<Contact>();
        }

        /// <summary>
        /// Returns the number of new dials to start now, as a fraction that can be negative. The
        /// out values give the hard abandon cap, whether abandon rate bound the result, which cap
        /// applied and how close the abandon rate is to its target. Only the configured mode
        /// selects a branch; a planning DialingMode action naming a different mode makes the result
        /// 0.
        /// </summary>
        public System.Single CheckOverDialWork(System.Int32 totalAgents, System.Int32 effectiveReadys,
            System.Int32 agentsInWrapup, System.Int32 effectiveDialing, System.Int32 effectiveDialingActivity,
            System.Single predictedAgentsReady, System.Single predictedConnectedCalls, System.Text.StringBuilder sb,
            out System.Int32 MaxDialToRespectAbandon, out System.Boolean AbandonRateIsTheLimit,
            System.Single inertialMultiplicator, out RestrictionReason restrictReason, out System.Single AbandonProximity) {
            System.Single featureDials;
            // The outs get defaults first, so every return path, the early one included, leaves
            // them set.
            restrictReason = RestrictionReason.None;
            MaxDialToRespectAbandon = 0;
            AbandonRateIsTheLimit = false;
            AbandonProximity = 0;
            // With nothing ready, dialing, in wrap-up or predicted, there is nothing to dial.
            if (effectiveReadys == 0 && effectiveDialing == 0 && predictedAgentsReady == 0 && agentsInWrapup == 0
                && predictedConnectedCalls == 0) return 0;
            System.Int32 maxDial = this.maxDialPerAgent;
            ZalriRex.Admin.ClosedAction closedAction = this.MainDialerEngine.Admin.CheckCachedPlanning(this.id,
                System.DateTime.Now);
            // RestrictedPowerDialing applies unless planning switches the activity to another
            // mode.
            if (this.mode == ZalriRex.Admin.DialingMode.RestrictedPowerDialing
                && (closedAction == null
                || closedAction.OutboundClosingActionValue != ZalriRex.Admin.OutboundClosingAction.DialingMode
                || System.Int32.Parse(closedAction.Param) == (System.Int32) ZalriRex.Admin.DialingMode.RestrictedPowerDialing)) {
                if (this.mainEngine.DialerSettings.IncludeWrapupInRestrictedPowerDialing) {
                    // A fixed ratio per agent, minus dials already running. Example: 3 ready, 1 in
                    // wrap-up, ratio 2 and 5 dialing give 8 - 5 = 3, or 1 without wrap-up. No
                    // abandon or per-agent cap applies in this mode.
                    featureDials = (effectiveReadys + agentsInWrapup) * this.dialPerAgent - effectiveDialing;
                }
                else {
                    featureDials = effectiveReadys * this.dialPerAgent - effectiveDialing;
                }

                // sb is an optional caller buffer and is appended on every call; the monitor gets
                // the line only when its text changed.
                if (sb != null) sb.AppendFormat("Prevista: {0} pronto/s + {3} pronto/s predits + {1} cami + {2} marcant --> A marcar: {5}" + System.Environment.NewLine, effectiveReadys, agentsInWrapup, effectiveDialing, predictedAgentsReady, predictedConnectedCalls, featureDials);
                System.String currentLog = System.String.Format("Calc. prevista: {0} pronto/s + {3} pronto/s predits + {1} cami + {2} marcant --> A marcar: {5} [{6}]", effectiveReadys, agentsInWrapup, effectiveDialing, predictedAgentsReady, predictedConnectedCalls, featureDials, this.id);
                // lastLog is shared by all three branches, and their prefixes differ, so a change
                // of branch also produces a log line.
                if (!this.lastLog.Equals(currentLog)) {
                    this.lastLog = currentLog;
                    DialerEngine.Monitoring.Log(this.lastLog, "SUPERCCM-280");
                }

                return featureDials;
            }
            else if (this.mode == ZalriRex.Admin.DialingMode.AutoDialing && (closedAction == null
                     || closedAction.OutboundClosingActionValue !=
                     ZalriRex.Admin.OutboundClosingAction.DialingMode
                     || System.Int32.Parse(closedAction.Param) ==
                     (System.Int32) ZalriRex.Admin.DialingMode.AutoDialing)) {
                // Two caps from the stats: a hard one from maxAbandons and a softer one from
                // targetAbandons. Both are then reduced by the dials this activity already has
                // running.
                System.Int32 maxLineMaxAbandonRate = this.mainEngine.DialerStats.ActGetMaxDialsForAbandonRate(this.Id, this.media, this.abandonRateMode,
                    this.maxAbandons);
                System.Int32 maxLinePosAbandonRate = this.mainEngine.DialerStats.ActGetMaxDialsForAbandonRate(this.Id, this.media, this.abandonRateMode,
                    this.targetAbandons);
                // Proximity is the abandon rate over the target, held just under 1 once the target
                // is reached; e.g. a rate of 3 against a target of 5 gives 0.6. With no target it
                // stays 0.
                if (this.targetAbandons > 0) {
                    System.Single abn = this.mainEngine.DialerStats.ActGetAbandonRate(this.Id, this.media, this.abandonRateMode);
                    if (abn >= this.targetAbandons) AbandonProximity = 0.99999f; else AbandonProximity = (abn / this.targetAbandons);
                }
                // The caller receives the hard cap before in-flight dials are subtracted.
                MaxDialToRespectAbandon = maxLineMaxAbandonRate;
                maxLineMaxAbandonRate -= effectiveDialingActivity;
                maxLinePosAbandonRate -= effectiveDialingActivity;
                // The connection probability divides the wanted connections: agents to feed,
                // scaled by the inertial factor, minus calls already expected to connect. Example:
                // 4 ready, factor 1, 1 predicted and probability 0.5 give (4 - 1) / 0.5 = 6. A
                // zero probability gives Infinity or NaN, since float division does not throw.
                System.Single ac = this.mainEngine.DialerStats.ActGetConnectionProbability(this.id, this.media);
                if (this.mainEngine.DialerSettings.IncludeWrapupInRestrictedPowerDialing) {
                    featureDials = ((effectiveReadys + agentsInWrapup) * inertialMultiplicator -
                        predictedConnectedCalls) / ac;
                }
                else {
                    featureDials = (effectiveReadys * inertialMultiplicator - predictedConnectedCalls) / ac;
                }

                // Exceeding the soft cap only flags abandon rate as a limit; the count is not
                // reduced.
                if (featureDials > maxLinePosAbandonRate) {
                    AbandonRateIsTheLimit = true; //sorprenentment adn limitant, per√≤ no el mes limitant  
                }

                // Exceeding the hard cap clamps the count to it.
                if (featureDials > maxLineMaxAbandonRate) {
                    restrictReason = RestrictionReason.AbandonRate;
                    featureDials = maxLineMaxAbandonRate;
                    AbandonRateIsTheLimit = true; // adn molt limitant
                }

                // Caps running plus new dials per agent, after the abandon cap, so it can lower
                // the count further. Example: maxDial 2 with 3 agents allows 6 in total, so 6 new
                // plus 2 running is cut to 4. A maxDial of 0 or less disables this cap.
                if (maxDial > 0 && featureDials + effectiveDialingActivity > maxDial * totalAgents) {
                    restrictReason = RestrictionReason.MaxDialPerAgent;
                    featureDials = maxDial * totalAgents - effectiveDialingActivity;
                }

                // Applied last, this floor keeps at least one dial per ready agent not already
                // covered by a running dial, even above the caps; restrictReason keeps its value.
                // In the example, 4 - 2 = 2 is below 4, so 4 stands.
                if (featureDials < effectiveReadys - effectiveDialingActivity) featureDials = effectiveReadys - effectiveDialingActivity;

                if (sb != null) sb.AppendFormat("In-Bound: {0} pronto/s + {3} pronto/s predits + {1} cami + {2} marcant --> A marcar: {5} max: {6} inert: {7}" + System.Environment.NewLine, effectiveReadys, agentsInWrapup, effectiveDialing, predictedAgentsReady, predictedConnectedCalls, featureDials, maxLineMaxAbandonRate, inertialMultiplicator);
                System.String currentLog2 = System.String.Format("C.Mrkr.Cli.: {0} pronto/s + {3} pronto/s predits + {1} cami + {2} marcant --> A marcar: {5} max: {6} inert: {7} [{8}]", effectiveReadys, agentsInWrapup, effectiveDialing, predictedAgentsReady, predictedConnectedCalls, featureDials, maxLineMaxAbandonRate, inertialMultiplicator, this.id);
                if (!this.lastLog.Equals(currentLog2)) {
                    this.lastLog = currentLog2;
                    DialerEngine.Monitoring.Log(this.lastLog, "SUPERCCM-280");
                }

                return featureDials;
            }
            else if (this.mode == ZalriRex.Admin.DialingMode.TracDialing && (closedAction == null
                     || closedAction.OutboundClosingActionValue !=
                     ZalriRex.Admin.OutboundClosingAction.DialingMode
                     || System.Int32.Parse(closedAction.Param) ==
                     (System.Int32) ZalriRex.Admin.DialingMode.TracDialing)) {
                // Same caps, proximity and out values as the AutoDialing branch.
                System.Int32 maxLineMaxAbandonRate = this.mainEngine.DialerStats.ActGetMaxDialsForAbandonRate(this.Id, this.media, this.abandonRateMode,
                   this.maxAbandons);
                System.Int32 maxLinePosAbandonRate = this.mainEngine.DialerStats.ActGetMaxDialsForAbandonRate(this.Id, this.media, this.abandonRateMode,
                    this.targetAbandons);
                if (this.targetAbandons > 0) {
                    System.Single abn = this.mainEngine.DialerStats.ActGetAbandonRate(this.Id, this.media, this.abandonRateMode);
                    if (abn >= this.targetAbandons) AbandonProximity = 0.99999f; else AbandonProximity = (abn / this.targetAbandons);
                }
                MaxDialToRespectAbandon = maxLineMaxAbandonRate;
                maxLineMaxAbandonRate -= effectiveDialingActivity;
                maxLinePosAbandonRate -= effectiveDialingActivity;
                System.Single ac = this.mainEngine.DialerStats.ActGetConnectionProbability(this.id, this.media);
                // Unlike AutoDialing, agents predicted to become ready are added to those ready
                // now, and wrap-up is never counted.
                featureDials = ((predictedAgentsReady + effectiveReadys) * inertialMultiplicator -
                    predictedConnectedCalls) / ac; // ezou sense tn compte tmp fin conv.

                if (featureDials > maxLinePosAbandonRate) {
                    AbandonRateIsTheLimit = true; //sorprenentment adn limitant, per√≤ no el mes limitast
                }

                if (featureDials > maxLineMaxAbandonRate) {
                    restrictReason = RestrictionReason.AbandonRate;
                    featureDials = maxLineMaxAbandonRate;
                    AbandonRateIsTheLimit = true; // adn molt limitant
                }

                if (maxDial > 0 && featureDials + effectiveDialingActivity > maxDial * totalAgents) {
                    restrictReason = RestrictionReason.MaxDialPerAgent;
                    featureDials = maxDial * totalAgents - effectiveDialingActivity;
                }

                // Same final floor as the AutoDialing branch, applied after every cap.
                if (featureDials < effectiveReadys - effectiveDialingActivity) featureDials = effectiveReadys - effectiveDialingActivity;

                if (sb != null) sb.AppendFormat("In-Bound Adv: {0} pronto/s + {3} pronto/s predits + {1} cami + {2} marcant --> A marcar: {5} maxLine: {6} inert: {7} act: {8} pConMrk: {9}" + System.Environment.NewLine, effectiveReadys, agentsInWrapup, effectiveDialing, predictedAgentsReady, predictedConnectedCalls, featureDials, maxLineMaxAbandonRate, inertialMultiplicator, effectiveDialingActivity, ac);
                System.String currentLog3 = System.String.Format("CTu.Adl: {0} pronto/s + {3} pronto/s predits + {1} cami + {2} marcant --> A marcar: {5} ml: {6} inert: {7} [{8}] pConMrk: {9} actual: {10}", effectiveReadys, agentsInWrapup, effectiveDialing, predictedAgentsReady, predictedConnectedCalls, featureDials, maxLineMaxAbandonRate, inertialMultiplicator, this.id, ac, effectiveDialingActivity);
                if (!this.lastLog.Equals(currentLog3)) {
                    this.lastLog = currentLog3;
                    DialerEngine.Monitoring.Log(this.lastLog, "SUPERCCM-280");
                }

                return featureDials;
            }
            else
                return 0;
        }

        /// <summary>
        /// Without an engine, the given ids come back unchanged.
        /// </summary>
        public System.String[] DialLocked(System.String dialGroup, System.String[] lockedIds) {
            ActivityEngine actEngine = this.Engine;
            if (actEngine != null) {
                return actEngine.DialLocked(dialGroup, lockedIds);
            }
            else return lockedIds;
        }

        /// <summary>
        /// Without an engine, toDial comes back unchanged.
        /// </summary>
        public System.Int32 DialUnlocked(System.String dialGroup, System.Int32 toDial, System.Single abandonProximity) {
            ActivityEngine actEngine = this.Engine;
            if (actEngine != null) {
                return actEngine.DialUnlocked(dialGroup, toDial, abandonProximity);
            }
            else return toDial;
        }

        /// <summary>
        /// Does nothing when no engine is registered.
        /// </summary>
        public void CancelDial(System.String dialGroup, System.Int32 toCancel) {
            ActivityEngine actEngine = this.Engine;
            if (actEngine != null) {
                actEngine.CancelDial(dialGroup, toCancel);
            }
        }

        /// <summary>
        /// Copies each setting that differs from the admin record and logs once, at Advanced level,
        /// if any changed. String fields are compared by value with !=, and enums and numbers by
        /// value.
        /// </summary>
        public void Update(AdminDialingGroup.AdminDialingGroupActivity adminActivity) {
            System.Boolean updated = false;
            if (this.id != adminActivity.Id) {
                this.id = adminActivity.Id;
                updated = true;
            }

            if (this.media != adminActivity.Type) {
                this.media = adminActivity.Type;
                updated = true;
            }

            if (this.queueId != adminActivity.QueueId) {
                this.queueId = adminActivity.QueueId;
                updated = true;
            }

            if (this.description != adminActivity.Description) {
                this.description = adminActivity.Description;
                updated = true;
            }

            if (this.mode != adminActivity.Mode) {
                this.mode = adminActivity.Mode;
                updated = true;
            }

            if (this.paused != adminActivity.Paused) {
                this.paused = adminActivity.Paused;
                updated = true;
            }

            if (this.locationId != adminActivity.LocationId) {
                this.locationId = adminActivity.LocationId;
                updated = true;
            }

            if (this.lines != adminActivity.Lines) {
                this.lines = adminActivity.Lines;
                updated = true;
            }

            if (this.maxDialPerAgent != adminActivity.MaxDialPerAgent) {
                this.maxDialPerAgent = adminActivity.MaxDialPerAgent;
                updated = true;
            }

            if (this.dialPerAgent != adminActivity.DialPerAgent) {
                this.dialPerAgent = adminActivity.DialPerAgent;
                updated = true;
            }

            if (this.abandonRateMode != adminActivity.AbandonRateInterpretation) {
                this.abandonRateMode = adminActivity.AbandonRateInterpretation;
                updated = true;
            }

            if (this.maxAbandons != adminActivity.MaxAbandons) {
                this.maxAbandons = adminActivity.MaxAbandons;
                updated = true;
            }

            if (this.targetAbandons != adminActivity.TargetAbandons) {
                this.targetAbandons = adminActivity.TargetAbandons;
                updated = true;
            }

            if (updated) {
                DialerEngine.Monitoring.Log($"Actualizada actividad '{this.Id}'", "OPERATION", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Advanced);
            }
        }

        /// <summary>
        /// Wraps back to 0 on reaching MaxDialCounter; e.g. with a limit of 3 the counter goes 0,
        /// 1, 2, then 3 becomes 0. With MaxDialCounter 0, every call resets it to 0, and
        /// DialingAllowed then ignores the counter.
        /// </summary>
        public void DialCounterIncrement() {
            this.dialCounter++;
            if (this.dialCounter >= this.mainEngine.MaxDialCounter) this.dialCounter = 0;
        }
    }
}
