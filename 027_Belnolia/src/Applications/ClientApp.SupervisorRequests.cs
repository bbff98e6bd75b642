/*
 * Handles a supervisor's HTTP requests to view another agent's screen, listen to their voice,
 * record them, select what is supervised and pick recordings, teams or priority pickups. It also
 * decides which supervision commands are enabled for the requesting session. Per-session state
 * lives in the AgentStateMachine stored under the "agent" key of the session. Other agents'
 * sessions are looked up by agent id in m_IdentifiedSessions, always under a lock on that
 * dictionary. Recording permissions read a Settings entry first and fall back to the agent's admin
 * flags. A delayed auto-ready is scheduled on AsyncExecutionTimer.Global under the key AgentID +
 * "_ARV".
 */
using ContextDataHelpers;
using Microsoft.JScript;
using NC = Belnolia.Client;
using NCA = Belnolia.Client.Admin;
using NCP = Belnolia.Client.Policy;
using NCW = Belnolia.Client.WebApi;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using ZalriRex;
using ZalriRex.Admin;
using ZalriRex.Admin.Api;
using ZalriRex.AgentServer;
using ZalriRex.ALink;
using ZalriRex.ApplicationServer;
using ZalriRex.CSTA;
using ZalriRex.Dispatcher;
using ZalriRex.HTTP;
using ZalriRex.Instrumentation;
using ZalriRex.Packets;
using ZalriRex.Proxy;
using ZalriRex.SessionServer;
using ZalriRex.Telephony;
using ZalriRex.Tools;
using ZalriRex.Tools.Collections;
using System.ServiceModel;
using ContextDataHelpers.ContactDataApi;
using CRHttpServer;
using CRDispatcherLink;
using System.ServiceModel.Channels;
using Belnolia.Client.WebApi;
using Belnolia.Client.Communications;
using Belnolia.Applications.AgentExtensions;
using Belnolia.Client;
using CRClientSession.Hooks;
using System.Runtime.InteropServices;
using ZalriRex.TaskPlanning;
using ZalriRex.WorkManager;
using ZalriRex.Tools.Calendar;
using ZalriRex.Dispatcher.Routing;
using System.Collections.Concurrent;
using Belnolia.Client.Authorization;

using CRClientChannels;

namespace Belnolia.Applications
{
    public partial class ClientApp : ClientBaseApplication, IAgentExtensionRegistrar
    {
        #region Agent requests related to supervision

        /// <summary>
        /// parameters[0] is the target agent id; a missing or empty first parameter means stop
        /// viewing. Nothing happens unless the session agent exists, is Valid and has the
        /// Supervisor bit in ActiveRole, and no response is written here.
        /// </summary>
        void ProcessActionViewScreen(IHttpSession Session, SortedDictionary<string, string> commands, string[] parameters)
        {
            // The "as" cast gives null when the session holds no AgentStateMachine, which the
            // following guard treats as "not a supervisor".
            var sessionAgent = Session["agent"] as AgentStateMachine;
            if (sessionAgent != null && (sessionAgent.ActiveRole & NC.ClientRoles.Supervisor) != 0 && sessionAgent.Valid)
            {
                // request to stop?
                if (parameters.Length < 1 || String.IsNullOrEmpty(parameters[0]))
                {
                    // 
                    // Log request
                    //
                    Monitoring.Log(String.Format("Processing request to stop viewing screen (Supervisor={0})", sessionAgent.AgentID), "ClientApp");

                    // A stop request with no recorded target only refreshes the ViewScreen enable
                    // state.
                    if (!String.IsNullOrEmpty(sessionAgent.SupervisionViewScreenTarget))
                    {
                        IHttpSession selSession = null;
                        AgentStateMachine selected = null;
                        // m_IdentifiedSessions is shared by all sessions, so every read or write
                        // of it in this class takes this lock.
                        lock (m_IdentifiedSessions)
                            if (m_IdentifiedSessions.TryGetValue(sessionAgent.SupervisionViewScreenTarget, out selSession) && selSession != null && selSession.ContainsKey("agent"))
                                selected = selSession["agent"] as AgentStateMachine;

                        // "@@ViewScreenStop" is triggered only when the watched agent still has a
                        // session here. The target is cleared in both cases.
                        if (selected != null) // ==> local instance handling
                        {
                            m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, sessionAgent.AgentID, "@@ViewScreenStop", null);

                        }
                        // The target is cleared before the refresh, so HandleViewScreenEnableState
                        // takes its "no target" branch and offers start instead of stop.
                        sessionAgent.SupervisionViewScreenTarget = null;
                    }
                    HandleViewScreenEnableState(Session);
                }
                else
                {
                    // 
                    // Log request
                    //
                    ZalriRex.Admin.Agent agtObject = m_AdminAccess.GetAgent(parameters[0]);

                    // The target must be a known admin agent, and HasSupervisorPowerRight must
                    // return exactly true for this supervisor over that agent. Otherwise a
                    // NotAuthorized warning is queued.
                    if (agtObject != null && m_AdminAccess.HasSupervisorPowerRight(sessionAgent.AgentID, agtObject) == true)
                    {
                        Monitoring.Log(String.Format("Processing request to start viewing screen (Supervisor={0}, Agent={1})",
                            sessionAgent.AgentID, parameters[0]), "ClientApp");

                        // The target is stored before the refresh, so ViewScreen is reported as
                        // enabled, with state true once SupervisionViewing is set and null until
                        // then.
                        sessionAgent.SupervisionViewScreenTarget = parameters[0];
                        HandleViewScreenEnableState(Session);

                        IHttpSession selSession = null;
                        AgentStateMachine selected = null;
                        // If the target agent has no session in m_IdentifiedSessions, selected
                        // stays null and no view operation is queued.
                        lock (m_IdentifiedSessions)
                            if (m_IdentifiedSessions.TryGetValue(parameters[0], out selSession))
                                selected = selSession["agent"] as AgentStateMachine;

                        if (selected != null) // ==> local instance handling
                        {
                            // The operation is queued on the watched agent's session, not the
                            // supervisor's. It carries every parameter after the first, so
                            // ["A1","x","y"] passes ["x","y"], plus that agent's ViewServerAddons.
                            selSession.AddEvent(new ViewServerOperation(sessionAgent.AgentID, true, parameters.Skip(1).ToArray(), selected.ViewServerAddons));
                        }
                    }
                    else
                    {
                        // The warning goes back to the requesting supervisor's session.
                        Session.AddEvent(new AgentWarningEvent(NC.WarningCodes.NotAuthorized, "Not authorized."));
                    }
                }
            }
        }

        /// <summary>
        /// HTTP entry point: it runs the session-level handler and then answers the request with
        /// status 200 through Reject, with no body.
        /// </summary>
        void ProcessActionVoiceListen(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
        {
            this.ProcessActionVoiceListen(request.Session, commands, parameters);
            request.Reject(200);
        }

        /// <summary>
        /// parameters[0] is the agent to listen to, and the optional parameters[1] is an integer
        /// flag where 0 means stop. A non-numeric flag makes Int32.Parse throw.
        /// </summary>
        void ProcessActionVoiceListen(IHttpSession Session, SortedDictionary<string, string> commands, string[] parameters)
        {
            var sessionAgent = Session["agent"] as AgentStateMachine;
            // Defaults to 1, so a request that names only the agent starts listening.
            int listen = 1;
            if (sessionAgent != null && (sessionAgent.ActiveRole & NC.ClientRoles.Supervisor) != 0 && sessionAgent.Valid)
            {
                // request to stop?
                if (parameters.Length > 1)
                    listen = Int32.Parse(parameters[1]);
                // Stop path: the target is cleared and the state refreshed. "@@VoiceListeningStop"
                // is then triggered for the supervisor's own dispatcher item, whether or not a
                // target was set.
                if (parameters.Length < 1 || String.IsNullOrEmpty(parameters[0]) || listen == 0)
                {
                    sessionAgent.SupervisionVoiceListenTarget = null;
                    HandleVoiceListenEnableState(Session);
                    m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, sessionAgent.AgentID, "@@VoiceListeningStop", null);
                }
                else
                {
                    ZalriRex.Admin.Agent agtObject = m_AdminAccess.GetAgent(parameters[0]);

                    // Same permission check as for screen viewing: the agent must exist and
                    // HasSupervisorPowerRight must be true.
                    if (agtObject != null && m_AdminAccess.HasSupervisorPowerRight(sessionAgent.AgentID, agtObject) == true)
                    {
                        // The target is set before the refresh, so VoiceListen shows as enabled.
                        // Its state is null until SupervisionVoiceListening becomes true.
                        sessionAgent.SupervisionVoiceListenTarget = parameters[0];
                        HandleVoiceListenEnableState(Session);

                        // The start trigger is raised on the supervisor's item and carries the
                        // target agent id as its argument.
                        m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, sessionAgent.AgentID, "@@VoiceListeningStart", sessionAgent.SupervisionVoiceListenTarget);
                    }
                    else
                    {
                        Session.AddEvent(new AgentWarningEvent(NC.WarningCodes.NotAuthorized, "Not authorized."));
                    }
                }
            }
        }

        /// <summary>
        /// parameters are [category, objectId, optional property]. The selection is stored on the
        /// supervisor, the SupervisorsSelecting counters of the selected agents are kept up to
        /// date, and the reply is a plain-text list of enable-state and related-command events. A
        /// reply is sent even when the caller is not a valid supervisor.
        /// </summary>
        void ProcessActionSupervisionSelect(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
        {
            var sessionAgent = request.Session["agent"] as AgentStateMachine;
            if (sessionAgent != null && (sessionAgent.ActiveRole & NC.ClientRoles.Supervisor) != 0 && sessionAgent.Valid)
            {
                // With fewer than two parameters the selection is left as it was, and only the
                // response is built.
                if (parameters.Length > 1)
                {
                    string supCategory = parameters[0];
                    string supObjId = parameters[1];
                    string supProp = (parameters.Length > 2 ? parameters[2] : null);

                    string prevAgentId = null;
                    bool selectionChanged = false;

                    sessionAgent.SupervisionSelectedObjectId = supObjId;
                    // The property becomes -1 when it is absent or not an integer. For example "7"
                    // gives 7, while "x" or a missing third parameter gives -1.
                    if (supProp == null || !Int32.TryParse(supProp, out sessionAgent.SupervisionSelectedProperty))
                        sessionAgent.SupervisionSelectedProperty = -1;

                    // An empty or unknown category falls back to the enum's default value instead
                    // of failing.
                    if (String.IsNullOrEmpty(supCategory) || !Enum.TryParse<ZalriRex.SupervisionCategory>(supCategory, out sessionAgent.SupervisionSelectedObjectType))
                        sessionAgent.SupervisionSelectedObjectType = default(ZalriRex.SupervisionCategory);

                    // Only the exact, case-sensitive string "Agent" with a non-empty id sets
                    // SupervisionSelectedAgentId. Any other selection clears it. Example:
                    // selecting Agent "A1" and then Queue "Q" sets prevAgentId to "A1", the
                    // selected agent to null, and selectionChanged to true.
                    if (supCategory == "Agent" && !String.IsNullOrEmpty(supObjId))
                    {
                        // Reselecting the same agent is not a change, so that agent's counter is
                        // not incremented twice.
                        if (!supObjId.Equals(sessionAgent.SupervisionSelectedAgentId))
                        {
                            prevAgentId = sessionAgent.SupervisionSelectedAgentId;
                            sessionAgent.SupervisionSelectedAgentId = supObjId;
                            selectionChanged = true;
                        }
                    }
                    else
                    {
                        if (sessionAgent.SupervisionSelectedAgentId != null)
                        {
                            prevAgentId = sessionAgent.SupervisionSelectedAgentId;
                            sessionAgent.SupervisionSelectedAgentId = null;
                            selectionChanged = true;
                        }
                    }

                    // The counters are touched only when something changed and at least one side
                    // of the change names an agent.
                    if (selectionChanged && (!String.IsNullOrEmpty(sessionAgent.SupervisionSelectedAgentId) || !String.IsNullOrEmpty(prevAgentId)))
                    {
                        // Both counter updates happen under one lock, so the two session lookups
                        // see the same dictionary contents.
                        lock (m_IdentifiedSessions)
                        {
                            if (!String.IsNullOrEmpty(sessionAgent.SupervisionSelectedAgentId) &&
                                m_IdentifiedSessions.ContainsKey(sessionAgent.SupervisionSelectedAgentId))
                            {
                                // The newly selected agent counts one more selecting supervisor,
                                // but only if it currently has an identified session.
                                var selectedSession = m_IdentifiedSessions[sessionAgent.SupervisionSelectedAgentId]["agent"] as AgentStateMachine;
                                if (selectedSession != null)
                                {
                                    Interlocked.Increment(ref selectedSession.SupervisorsSelecting);
                                }
                            }

                            // The previous agent is decremented only if it still has a session. If
                            // it has left, its counter is no longer reachable from here.
                            if (!String.IsNullOrEmpty(prevAgentId) && m_IdentifiedSessions.ContainsKey(prevAgentId))
                            {
                                var selectedSession = m_IdentifiedSessions[prevAgentId]["agent"] as AgentStateMachine;
                                if (selectedSession != null)
                                {
                                    Interlocked.Decrement(ref selectedSession.SupervisorsSelecting);
                                }
                            }
                        }
                    }
                }
            }

            // SB collects text events for the reply. relatedCommands collects "label,command"
            // pairs offered for the current selection.
            var SB = new StringBuilder();

            List<string> relatedCommands = new List<string>();

            // Each handler appends its own enable event to SB and may add a start or stop entry to
            // relatedCommands.
            this.HandleVoiceListenEnableState(request.Session, SB, relatedCommands);
            this.HandleVoiceRecordEnableState(request.Session, SB, relatedCommands);
            this.HandleViewScreenEnableState(request.Session, SB, relatedCommands);

            if (sessionAgent != null && (sessionAgent.ActiveRole & NC.ClientRoles.Supervisor) != 0 && sessionAgent.Valid)
            {
                if (!String.IsNullOrEmpty(sessionAgent.SupervisionSelectedObjectId))
                {
                    // For a Media selection, the entries gathered by the three handlers are sent
                    // as a SelectionRelatedCommands event.
                    if (sessionAgent.SupervisionSelectedObjectType == ZalriRex.SupervisionCategory.Media)
                    {
                        SB.Append("event=");
                        new SelectionRelatedCommands(sessionAgent.SupervisionSelectedObjectId, relatedCommands).ToStringBuilder(HttpSessionEventFormat.Text, SB);
                    }
                    else
                    {
                        // For any other category, the handler entries are dropped, so only entries
                        // added by extensions can be sent below.
                        relatedCommands.Clear();
                    }

                    // Only extension functions that implement IExtensionFunction3 can add
                    // supervision actions, based on the supervisor, the selected object id and its
                    // type.
                    foreach (var item in ExtensionFunctions)
                    {
                        var f3 = item as IExtensionFunction3;
                        if (f3 != null)
                        {
                            f3.PopulateSupActions(sessionAgent.AgentID, sessionAgent.SupervisionSelectedObjectId, sessionAgent.SupervisionSelectedObjectType, relatedCommands);
                        }
                    }

                    // No event is written when the list is empty.
                    if (relatedCommands.Count > 0)
                    {
                        SB.Append("event=");
                        new SelectionRelatedCommands(sessionAgent.SupervisionSelectedObjectId, relatedCommands).ToStringBuilder(HttpSessionEventFormat.Text, SB);
                    }
                }
            }

            // TrimEnd removes any trailing whitespace or line breaks left after the last event.
            request.Response.Headers.Add("content-type", "text/plain");
            request.Response.SendText(SB.ToString().TrimEnd());
        }
        /// <summary>
        /// parameters[0] is the recording to select, and no parameter clears the selection. Unlike
        /// the other actions, this one needs no Supervisor role, only a valid session agent.
        /// </summary>
        void ProcessActionRecordingSelect(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
        {
            var sessionAgent = request.Session["agent"] as AgentStateMachine;
            if (sessionAgent != null && sessionAgent.Valid)
            {
                if (parameters.Length > 0)
                {
                    sessionAgent.SelectedRecording = parameters[0];

                    // VoicemailListen is recomputed only while neither VoicemailListen nor
                    // LastConversationListen is active. A null Active value counts as inactive.
                    if (!(sessionAgent.StandardActions[NC.CommandCodes.VoicemailListen].Active ?? false) && !(sessionAgent.StandardActions[NC.CommandCodes.LastConversationListen].Active ?? false))
                    {
                        ContactInfo activeCInfo = null;
                        // The contact list is read under a lock on the agent state machine.
                        lock (sessionAgent)
                        {
                            activeCInfo = sessionAgent.Contacts.Find(sessionAgent.ActiveContactId);
                        }
                        // With no active contact, listening is enabled. With an active contact, it
                        // is enabled only in state 'D' or 'P'.
                        bool enableListen = true;
                        if (activeCInfo != null)
                        {
                            enableListen = (activeCInfo.State == 'D' || activeCInfo.State == 'P');
                        }
                        EnableActionIfChanged(request.Session, NC.CommandCodes.VoicemailListen, enableListen);
                    }
                }
                else
                {
                    sessionAgent.SelectedRecording = null;
                }
            }

            // The request is always answered with status 200 and no body, even when nothing was
            // changed.
            request.Reject(200);
        }

        /// <summary>
        /// Passes a null builder and list, so no related-command entries are collected.
        /// </summary>
        void HandleVoiceListenEnableState(IHttpSession Session)
        {
            HandleVoiceListenEnableState(Session, null, null);
        }
        /// <summary>
        /// With a listen target set, VoiceListen is enabled. Otherwise it is enabled with state
        /// false only for a selected agent that exists, that this supervisor has power rights over,
        /// and that has a different Account. In every other case it is disabled. Nothing is sent
        /// when the session agent is not a valid supervisor.
        /// </summary>
        void HandleVoiceListenEnableState(IHttpSession Session, StringBuilder SB, List<string> relatedCommands)
        {
            var sessionAgent = Session["agent"] as AgentStateMachine;
            if (sessionAgent != null && (sessionAgent.ActiveRole & NC.ClientRoles.Supervisor) != 0 && sessionAgent.Valid)
            {
                if (sessionAgent.SupervisionVoiceListenTarget != null)
                {
                    // The state is true while SupervisionVoiceListening is set and null otherwise.
                    EnableAction(Session, NC.CommandCodes.VoiceListen, true, sessionAgent.SupervisionVoiceListening ? true : (bool?)null, SB);
                    // "Stop listen" is offered only when the agent being listened to is also the
                    // selected agent. Each part is passed through JScript escape, which also
                    // encodes commas, so a comma in a label cannot be taken for the separator.
                    if (relatedCommands != null && sessionAgent.SupervisionVoiceListenTarget.Equals(sessionAgent.SupervisionSelectedAgentId))
                        relatedCommands.Add(GlobalObject.escape("Stop listen") + "," + GlobalObject.escape("#VoiceListen"));
                }
                else
                {
                    if (!String.IsNullOrEmpty(sessionAgent.SupervisionSelectedAgentId))
                    {
                        var selectedAgent = m_AdminAccess.GetAgent(sessionAgent.SupervisionSelectedAgentId);
                        // Comparing Account stops a supervisor from listening to an agent on the
                        // same account as their own.
                        if (selectedAgent != null && m_AdminAccess.HasSupervisorPowerRight(sessionAgent.AgentID, selectedAgent) == true && !selectedAgent.Account.Equals(sessionAgent.Account))
                        {
                            EnableAction(Session, NC.CommandCodes.VoiceListen, true, false, SB);
                            if (relatedCommands != null)
                                relatedCommands.Add(GlobalObject.escape("Start listen") + "," + GlobalObject.escape("#VoiceListen"));
                        }
                        else
                            EnableAction(Session, NC.CommandCodes.VoiceListen, false, false, SB);
                    }
                    else
                        EnableAction(Session, NC.CommandCodes.VoiceListen, false, false, SB);
                }

            }
        }

        void HandleViewScreenEnableState(IHttpSession Session)
        {
            HandleViewScreenEnableState(Session, null, null);
        }
        /// <summary>
        /// Same rules as HandleVoiceListenEnableState with "monitoring" labels, plus one more
        /// condition. Start is refused when the selected agent's session already has viewers or
        /// that agent holds the Supervisor role.
        /// </summary>
        void HandleViewScreenEnableState(IHttpSession Session, StringBuilder SB, List<string> relatedCommands)
        {
            var sessionAgent = Session["agent"] as AgentStateMachine;
            if (sessionAgent != null && (sessionAgent.ActiveRole & NC.ClientRoles.Supervisor) != 0 && sessionAgent.Valid)
            {
                if (sessionAgent.SupervisionViewScreenTarget != null)
                {
                    // The state is true while SupervisionViewing is set and null before that.
                    EnableAction(Session, NC.CommandCodes.ViewScreen, true, sessionAgent.SupervisionViewing ? true : (bool?)null, SB);
                    if (relatedCommands != null && sessionAgent.SupervisionViewScreenTarget.Equals(sessionAgent.SupervisionSelectedAgentId))
                        relatedCommands.Add(GlobalObject.escape("Stop monitoring") + "," + GlobalObject.escape("#ViewScreen"));
                }
                else
                {
                    if (!String.IsNullOrEmpty(sessionAgent.SupervisionSelectedAgentId))
                    {
                        var selectedAgent = m_AdminAccess.GetAgent(sessionAgent.SupervisionSelectedAgentId);
                        if (selectedAgent != null && (m_AdminAccess.HasSupervisorPowerRight(sessionAgent.AgentID, selectedAgent) == true && !selectedAgent.Account.Equals(sessionAgent.Account)))
                        {
                            IHttpSession selSession = null;
                            AgentStateMachine selected = null;
                            lock (m_IdentifiedSessions)
                                if (m_IdentifiedSessions.TryGetValue(sessionAgent.SupervisionSelectedAgentId, out selSession) && selSession != null && selSession.ContainsKey("agent"))
                                    selected = selSession["agent"] as AgentStateMachine;
                            // A selected agent with no session in m_IdentifiedSessions leaves
                            // selected null, so ViewScreen is enabled in that case.
                            if (selected != null && (selected.SupervisorsViewing > 0 || ((selected.Roles & NC.ClientRoles.Supervisor) == NC.ClientRoles.Supervisor))) //if client is already viewing, don't allow selected agent to view.  Problem when client managers are doing an intervention on another supervisor.
                                EnableAction(Session, NC.CommandCodes.ViewScreen, false, false, SB);
                            else
                            {
                                EnableAction(Session, NC.CommandCodes.ViewScreen, true, false, SB);
                                if (relatedCommands != null)
                                    relatedCommands.Add(GlobalObject.escape("Start monitoring") + "," + GlobalObject.escape("#ViewScreen"));
                            }
                        }
                        else
                            EnableAction(Session, NC.CommandCodes.ViewScreen, false, false, SB);
                    }
                    else
                        EnableAction(Session, NC.CommandCodes.ViewScreen, false, false, SB);
                }
            }
        }

        /// <summary>
        /// Recording control
        /// </summary>

        void HandleVoiceRecordEnableState(IHttpSession Session)
        {
            HandleVoiceRecordEnableState(Session, null, null);
        }
        /// <summary>
        /// With an agent selected, canRecord needs power rights and a different Account.
        /// recordStatus is then true when that agent's active contact is recording and the agent is
        /// in SupervisionVoiceRecordTargets, null when the agent is in the targets but not
        /// recording, and false otherwise. With no selected agent, the supervisor's own voice
        /// contact decides.
        /// </summary>
        void HandleVoiceRecordEnableState(IHttpSession Session, StringBuilder SB, List<string> relatedCommands)
        {
            var sessionAgent = Session["agent"] as AgentStateMachine;
            if (sessionAgent != null && (sessionAgent.ActiveRole & NC.ClientRoles.Supervisor) != 0 && sessionAgent.Valid)
            {
                if (!String.IsNullOrEmpty(sessionAgent.SupervisionSelectedAgentId))
                {
                    //Check permissions for supervisor being able to voice record that agent
                    var selectedAgent = m_AdminAccess.GetAgent(sessionAgent.SupervisionSelectedAgentId);
                    IHttpSession selSession = null;
                    // Stays false when the selected agent has no identified session, so recording
                    // shows as not active.
                    bool? recordStatus = false;

                    var canRecord = (selectedAgent != null && m_AdminAccess.HasSupervisorPowerRight(sessionAgent.AgentID, selectedAgent) == true && !selectedAgent.Account.Equals(sessionAgent.Account)) ? true : false;

                    if (canRecord)
                        canRecord = true;
                    else
                        canRecord = false;

                    lock (m_IdentifiedSessions)
                    {
                        if (m_IdentifiedSessions.TryGetValue(sessionAgent.SupervisionSelectedAgentId, out selSession) && selSession != null)
                        {
                            var agentSession = selSession["agent"] as AgentStateMachine;
                            if (agentSession != null)
                            {
                                // ActiveContactId is checked for null before Find is called.
                                var activeCInfo = agentSession.ActiveContactId == null ? null : agentSession.Contacts.Find(agentSession.ActiveContactId);
                                if (activeCInfo != null && activeCInfo.IsRecording)
                                {
                                    if (sessionAgent.SupervisionVoiceRecordTargets.Contains(agentSession.AgentID))
                                    {
                                        recordStatus = true;
                                    }
                                    else
                                    {
                                        recordStatus = false;
                                    }
                                }
                                else
                                {
                                    if (sessionAgent.SupervisionVoiceRecordTargets.Contains(agentSession.AgentID))
                                    {
                                        recordStatus = null; // pending command
                                    }
                                    else
                                    {
                                        recordStatus = false;
                                    }
                                }
                            }
                        }
                    }
                    // Sent even when canRecord is false, so the command is explicitly disabled.
                    EnableAction(Session, NC.CommandCodes.VoiceRecord, canRecord, recordStatus, SB);
                    if (relatedCommands != null & canRecord)
                    {
                        // A null (pending) status counts as active. For example, null gives "Stop
                        // recording" and false gives "Start recording".
                        if (recordStatus ?? true)
                        {
                            relatedCommands.Add(GlobalObject.escape("Stop recording") + "," + GlobalObject.escape("#VoiceRecord"));
                        }
                        else
                        {
                            relatedCommands.Add(GlobalObject.escape("Start recording") + "," + GlobalObject.escape("#VoiceRecord"));
                        }
                    }
                }
                else
                {
                    //Agent is recording their active contact?
                    if (sessionAgent.ActiveContactId != null)
                    {
                        // With no selected agent and no active contact id, no VoiceRecord event is
                        // sent at all. Only a voice contact ('V') uses the agent's own recording
                        // rules, and any other media disables the command.
                        var activeCInfo = sessionAgent.Contacts.Find(sessionAgent.ActiveContactId);
                        if (activeCInfo != null && activeCInfo.Media == 'V')
                        {
                            EnableAction(Session, NC.CommandCodes.VoiceRecord, AgentRecordingAllowed(activeCInfo, sessionAgent), AgentRecordingFeedback(activeCInfo, sessionAgent), SB);
                        }
                        else
                        {
                            EnableAction(Session, NC.CommandCodes.VoiceRecord, false, false, SB);
                        }
                    }
                }
            }
        }
        void ProcessActionPriorityPickup(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
        {
            var sessionAgent = request.Session["agent"] as AgentStateMachine;
            request.Session.LockEvents();
            try
            {
                m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, sessionAgent.AgentID, "@@HighPriorityPickup", null);
                EnableAction(request.Session, NC.CommandCodes.PriorityPickup, false);
                request.Reject(200);
            }
            finally
            {
                request.Session.ReleaseEvents();
            }
        }
        /// <summary>
        /// parameters[0] is a key into the agent's Teams, and parameters[1] is an integer where a
        /// value above 0 activates the team. This only works when the agent may select teams;
        /// otherwise the request is answered with status 200 and no body.
        /// </summary>
        void ProcessActionActivateTeam(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
        {
            var sessionAgent = request.Session["agent"] as AgentStateMachine;
            if (sessionAgent != null && sessionAgent.AllowTeamSelection)
            {
                // Change team, done by setting enable to true or false
                // First send back old situation (otherwise change is not visible)
                var SB = new StringBuilder(100);
                // Any exception in this block, such as a missing parameter, an unknown team key or
                // a non-numeric flag, is swallowed, and whatever SB holds, possibly empty, is sent
                // back.
                try
                {
                    NC.TeamInfo teamInfo = sessionAgent.Teams[parameters[0]];
                    // For example "1" activates the team and "0" deactivates it. The description
                    // is passed back unchanged.
                    teamInfo.InternalRefresh(System.Convert.ToInt32(parameters[1]) > 0, teamInfo.Description);
                    // The new team set is published before the reply carries the full
                    // AgentTeamsChangedEvent.
                    PublishActiveTeams(sessionAgent.AgentID, sessionAgent.Teams);
                    SB.Append("event=");
                    new AgentTeamsChangedEvent(sessionAgent.Teams).ToStringBuilder(HttpSessionEventFormat.Text, SB);
                }
                catch
                {
                }
                // This path replies with the text built in SB; the others answer with status 200.
                request.Response.SendText(SB.ToString());
            }
            else
            {
                request.Reject(200);
            }
        }

        /// <summary>
        /// Builds a fake incoming chat contact in state 'C' with a fresh 32-hex-digit id (Guid
        /// format "N"). It pushes its data and state events, then enables the chat commands.
        /// </summary>
        private void SimulateChatContact(IHttpSession session)
        {
            var agent = session["agent"] as AgentStateMachine;
            var cInfo = new ContactInfo('C', Guid.NewGuid().ToString("N")) { ActivityId = "00000000000000000000000000000000", CampaignId = "00000000000000000000000000000000", Context = "Support Chat", Destination = "support@company.example", Origin = "customer@company.example", State = 'C', Direction = "I" };
            // Increment returns the new value, so the first call gives 1 and the second origin,
            // and the origins alternate after that. If the counter ever went negative, the
            // remainder would be -1, no case would match, and the default origin would stay.
            switch (Interlocked.Increment(ref ChatSimCounter) % 2)
            {
                case 0:
                    cInfo.Origin = "first.customer@mail.example"; break;
                case 1:
                    cInfo.Origin = "second.customer@mail.example"; break;
            }
            session.AddEvent(new ContactDataEvent(cInfo.ToString()));
            session.AddEvent(new ContactStateEvent(cInfo));
            EnableAction(session, NC.CommandCodes.ChatNewCall, true);
            EnableAction(session, NC.CommandCodes.ChatHold, true);
            EnableAction(session, NC.CommandCodes.ChatRetrieve, true);
            EnableAction(session, NC.CommandCodes.ChatHangup, true);
            EnableAction(session, NC.CommandCodes.ChatForward, true);
        }

        /// <summary>
        /// Builds a fake incoming mail contact with one fixed origin, pushes its data and state
        /// events, then enables the mail commands.
        /// </summary>
        private void SimulateMailContact(IHttpSession session)
        {
            var agent = session["agent"] as AgentStateMachine;
            var cInfo = new ContactInfo('M', Guid.NewGuid().ToString("N")) { ActivityId = "00000000000000000000000000000000", CampaignId = "00000000000000000000000000000000", Context = "Support Mail", Destination = "support@company.example", Origin = "mail.customer@mail.example", State = 'C', Direction = "I" };
            session.AddEvent(new ContactDataEvent(cInfo.ToString()));
            session.AddEvent(new ContactStateEvent(cInfo));
            EnableAction(session, NC.CommandCodes.MailNewMail, true);
            EnableAction(session, NC.CommandCodes.MailReplySender, true);
            EnableAction(session, NC.CommandCodes.MailReply, true);
            EnableAction(session, NC.CommandCodes.MailForward, true);
        }

        /// <summary>
        /// Forbidden contacts always return false. Otherwise the "forbidRecordingEnabled" setting
        /// decides when it is present, and the admin full flag for the contact's activity and queue
        /// decides when it is not.
        /// </summary>
        private bool RecordingForbiddenAllowed(ContactInfo cInfo, AgentStateMachine agtStateMachine)
        {
            if (cInfo.RecordingForbidden == RecordingAuthorizationMode.Forbidden)
                return false;
            else if (Settings["forbidRecordingEnabled"] != null)
            {
                // TryParse overwrites the out value with false on failure, so an unparsable
                // setting such as "yes" yields false, not the initial true.
                bool forbidAllowed = true; bool.TryParse(Settings["forbidRecordingEnabled"], out forbidAllowed); return forbidAllowed;
            }
            else
                return agtStateMachine.ReadAdminFullFlag(cInfo.ActivityId, cInfo.Queue);
        }

        /// <summary>
        /// Same rule as RecordingForbiddenAllowed, driven by the "suspendRecordingEnabled" setting.
        /// </summary>
        private bool RecordingSuspendedAllowed(ContactInfo cInfo, AgentStateMachine agtStateMachine)
        {
            if (cInfo.RecordingForbidden == RecordingAuthorizationMode.Forbidden)
                return false;
            else if (Settings["suspendRecordingEnabled"] != null)
            {
                // As above, a setting that is not "true" or "false" yields false.
                bool suspendAllowed = true; bool.TryParse(Settings["suspendRecordingEnabled"], out suspendAllowed); return suspendAllowed;
            }
            else
                return agtStateMachine.ReadAdminFullFlag(cInfo.ActivityId, cInfo.Queue);
        }

        /// <summary>
        /// The agent may record only a contact in state 'C' whose RecordingForbidden mode is
        /// Undefined. The "voiceRecordEnabled" setting then decides, or the admin power flag when
        /// the setting is absent.
        /// </summary>
        private bool AgentRecordingAllowed(ContactInfo cInfo, AgentStateMachine agtStateMachine)
        {
            if (cInfo.State != 'C' || cInfo.RecordingForbidden != RecordingAuthorizationMode.Undefined)
                return false;
            else if (Settings["voiceRecordEnabled"] != null)
            {
                // An unparsable setting value disables recording, because TryParse writes false on
                // failure.
                bool voiceRecord = true; bool.TryParse(Settings["voiceRecordEnabled"], out voiceRecord); return voiceRecord;
            }
            else
                return agtStateMachine.ReadAdminPowerFlag(cInfo.ActivityId, cInfo.Queue);
        }

        /// <summary>
        /// readFeedback comes from the "voiceRecordFeedbackEnabled" setting when present, and from
        /// the admin power flag when not.
        /// </summary>
        private bool? AgentRecordingFeedback(ContactInfo cInfo, AgentStateMachine agtStateMachine)
        {
            bool? hasRecording = null;
            bool readFeedback = false;
            if (Settings["voiceRecordFeedbackEnabled"] != null)
            {
                bool voiceRecordFeedback = true; bool.TryParse(Settings["voiceRecordFeedbackEnabled"], out voiceRecordFeedback); readFeedback = voiceRecordFeedback;
            }
            else
            {
                readFeedback = agtStateMachine.ReadAdminPowerFlag(cInfo.ActivityId, cInfo.Queue);
            }
            if (readFeedback)
            {
                // With feedback, a recording contact in state 'C' gives true if the agent started
                // the recording and null if it did not. A contact that is not recording, or not in
                // state 'C', gives false.
                hasRecording = cInfo.State == 'C' && cInfo.IsRecording ? (cInfo.AgentIsRecording ? true : (bool?)null) : false;
            }
            else
            {
                // Without feedback, the result is never null: it is AgentIsRecording for a
                // recording contact in state 'C', and false otherwise.
                hasRecording = (cInfo.State == 'C' && cInfo.IsRecording ? cInfo.AgentIsRecording : false);
            }

            return hasRecording;
        }
        #endregion

        #region AutoReady timer management

        void DelayedAutoReady(IHttpSession session, int delay)
        {
            DelayedAutoReady(session, delay, false, false, false);
        }
        /// <summary>
        /// The DelayedAutoReady flag lets only one timer per agent be scheduled, and later calls
        /// are ignored until it fires or is cancelled. If any force flag is set, the timer's state
        /// is object[] {session, voice, mail, chat} and HandleForcedDelayedReady runs. Otherwise
        /// the session itself is the state and HandleDelayedReady runs.
        /// </summary>
        void DelayedAutoReady(IHttpSession session, int delay, bool forceVoice, bool forceMail, bool forceChat)
        {
            var sessionAgent = session["agent"] as AgentStateMachine;
            if (sessionAgent != null && sessionAgent.Valid && sessionAgent.DelayedAutoReady == false)
            {
                sessionAgent.DelayedAutoReady = true;
                if (forceVoice | forceChat | forceMail)
                    AsyncExecutionTimer.Global.Add(sessionAgent.AgentID + "_ARV", new object[] { session, forceVoice, forceMail, forceChat }, delay, HandleForcedDelayedReady);
                else
                    AsyncExecutionTimer.Global.Add(sessionAgent.AgentID + "_ARV", session, delay, HandleDelayedReady);
            }
        }

        /// <summary>
        /// Undoes DelayedAutoReady. It clears the pause code only if it is AutoReadyDelay, resets
        /// the flag, and removes the timer under the same "_ARV" key.
        /// </summary>
        void DelayedAutoReadyCancel(IHttpSession session)
        {
            var sessionAgent = session["agent"] as AgentStateMachine;
            if (sessionAgent != null && sessionAgent.Valid && sessionAgent.DelayedAutoReady)
            {
                if (sessionAgent.PauseCodeId == ZalriRex.WellknownPauseIds.AutoReadyDelay)
                    sessionAgent.PauseCodeId = null;

                sessionAgent.DelayedAutoReady = false;
                AsyncExecutionTimer.Global.Remove(sessionAgent.AgentID + "_ARV");
            }
        }

        /// <summary>
        /// Timer callback. The flag check makes a cancelled or already handled delay a no-op. The
        /// flag and the AutoReadyDelay pause code are cleared before SetReady runs.
        /// </summary>
        void HandleDelayedReady(object state)
        {
            IHttpSession session = state as IHttpSession;
            var sessionAgent = session["agent"] as AgentStateMachine;
            if (sessionAgent != null && sessionAgent.Valid && sessionAgent.DelayedAutoReady)
            {
                sessionAgent.DelayedAutoReady = false;
                if (sessionAgent.PauseCodeId == ZalriRex.WellknownPauseIds.AutoReadyDelay)
                    sessionAgent.PauseCodeId = null;

                SetReady(session, sessionAgent, false);
            }
        }

        #endregion
    }
}
