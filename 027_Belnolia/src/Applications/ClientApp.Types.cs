/*
 * Holds the nested types that ClientApp uses to track each agent session and to push events to its
 * client. AgentStateMachine reads per-agent options from the application settings and maps each
 * command code to a ClientApp handler. It also looks up admin data through a weak reference to its
 * owning ClientApp. DispatchSystemAction hands qualification outcomes to the dispatcher. Each
 * BaseSessionEvent subclass passes its base a two-element array: the numeric event code as a
 * string, then a comma-separated payload built from its constructor arguments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Belnolia.Applications.AgentExtensions;
using Belnolia.Client;
using Belnolia.Globalization;
using System.Linq;

namespace Belnolia.Applications
{
    using ZalriRex.ApplicationServer;
    using ZalriRex.Dispatcher;
    using Microsoft.JScript;
    using ZalriRex.Admin;
    using ZalriRex;
    using System.Security.Policy;
    using QualificationAction = Belnolia.Client.QualificationAction;

    public partial class ClientApp : Belnolia.Client.ClientBaseApplication, IAgentExtensionRegistrar
    {
        /// <summary>
        /// Common signature for every StandardActions handler. The explicit casts in the
        /// AgentStateMachine constructor give each method group this concrete delegate type,
        /// because ActionInfo.Handler is typed only as Delegate.
        /// </summary>
        private delegate void ActionHandler(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters);

        /// <summary>
        /// Pairs a handler with its Enabled and Active flags. The constructor sets both flags to
        /// false, so a freshly registered action starts disabled and inactive.
        /// </summary>
        internal class ActionInfo
        {
            public Delegate Handler;
            public bool Enabled;
            /// <summary>
            /// Nullable here, but both this initializer and the constructor set it to false.
            /// </summary>
            public bool? Active = false;
            public ActionInfo(Delegate handler)
            {
                this.Handler = handler;
                this.Enabled = false;
                this.Active = false;
            }
        }

        /// <summary>
        /// Per-session agent state. The constructor fills it from settings and the browser.
        /// FillAdminData fills it from admin records. Its remaining fields track availability,
        /// pause, contacts and supervision selection.
        /// </summary>
        internal class AgentStateMachine : IAgentInfo
        {
            public string SessionID { get; internal set; }
            public string AgentID { get; internal set; }
            public string Account { get; internal set; }
            public string Extension { get; internal set; }
            public TeamCollection Teams = new TeamCollection();
            public bool OwnAgent;
            public string Name;
            public string Description;
            public ClientRoles Roles;
            public ClientRoles ActiveRole;
            public string ChatSpyAgentId;
            public bool AllowTeamSelection;
            public bool AllowDialOnBehalf;
            public bool AllowConsultInConference;
            public bool ForceDialThroughSup;
            public bool AutoDialPreview;
            public int AutoReady;
            public int AutoReadyAfterForcePause;
            public bool AvailableVoice;
            public bool RestrictedOutbound;
            public bool AvailableMail;
            public bool AvailableChat;
            public bool Pause;
            public string PauseCodeId;
            public bool AutoReadyVoice;
            public bool AutoReadyMail;
            public bool AutoReadyChat;
            public bool IndirectAvailable;
            public ContactsList Contacts;
            public ContactInfo OfferedContact;
            public ZalriRex.Admin.ViewRestriction[] ViewRestrictions;
            /// <summary>
            /// Keyed by view name; SortedDictionary keeps keys in ordinal-sorted order for
            /// enumeration.
            /// </summary>
            public SortedDictionary<string, bool> AllowedViews = new SortedDictionary<string, bool>();
            /// <summary>
            /// Command table built once in the constructor. Adding the same code twice would make
            /// SortedDictionary.Add throw, so each code is registered exactly once.
            /// </summary>
            public SortedDictionary<CommandCodes, ActionInfo> StandardActions = new SortedDictionary<CommandCodes, ActionInfo>();
            public bool Valid { get; internal set; }
            public bool AdministrativeWarning { get; internal set; }
            /// <summary>
            /// Starts as Undefined until a real state is recorded.
            /// </summary>
            public AgentsStateCode LastAgentStateCode = AgentsStateCode.Undefined;
            public string LastPauseCodeId = null;
            public bool WrapupVoice = false;
            public string ActiveContactId = string.Empty;
            public string SourceIP;
            public bool AutoRedial;
            public bool HideNumbers { get; internal set; }
            public bool IsV2;
            public List<string> SupervisionVoiceRecordTargets = new List<string>();
            public bool SupervisionVoiceListening = false;
            public bool SupervisionViewing = false;
            /// <summary>
            /// Default server addon type name. A non-empty viewServerAddons setting replaces the
            /// whole array.
            /// </summary>
            public string[] ViewServerAddons = { "Belnolia.RfbServer.Server, BelnoliaRfbServer" };
            /// <summary>
            /// Default client addon type name, replaced the same way by viewClientAddons.
            /// </summary>
            public string[] ViewClientAddons = { "Belnolia.RfbClient.Viewer, BelnoliaRfbClient" };
            public int SupInfoProgressLevel;
            public bool DelayedAutoReady;
            public bool DelayedAutoDial;
            public bool DelayedWrapupClose;
            /// <summary>
            /// Weak, so this state object does not keep the ClientApp alive. Every admin lookup
            /// below first resolves it and returns false or null once the target is gone.
            /// </summary>
            private WeakReference m_ClientAppRef;

            /// <summary>
            /// Settings are read in this order: addons, booleans, AutoReady values, then the V2
            /// flag. The command table is built last because the V2 flag decides which extra
            /// commands get registered.
            /// </summary>
            public AgentStateMachine(ClientApp ownerApp, IHttpSession ownerSession)
            {
                m_ClientAppRef = new WeakReference(ownerApp);
                Contacts = new ContactsList(ownerSession, this);
                string viewAddons = ownerApp.Settings["viewServerAddons"];
                // Entries are separated by ';'. For example "X, A;Y, B" yields two type names; an
                // empty or missing setting keeps the default.
                if (!string.IsNullOrEmpty(viewAddons)) ViewServerAddons = viewAddons.Split(';');
                viewAddons = ownerApp.Settings["viewClientAddons"];
                if (!string.IsNullOrEmpty(viewAddons)) ViewClientAddons = viewAddons.Split(';');
                // bool.TryParse already yields false on failure. A missing or unparsable setting
                // therefore leaves the option off.
                if (!bool.TryParse(ownerApp.Settings["allowTeamSelection"], out AllowTeamSelection)) AllowTeamSelection = false;
                if (!bool.TryParse(ownerApp.Settings["allowConsultInConference"], out AllowConsultInConference)) AllowConsultInConference = false;
                if (!bool.TryParse(ownerApp.Settings["allowDialOnBehalf"], out AllowDialOnBehalf)) AllowDialOnBehalf = false;
                if (!bool.TryParse(ownerApp.Settings["forceDialThroughSup"], out ForceDialThroughSup)) ForceDialThroughSup = false;
                if (!bool.TryParse(ownerApp.Settings["autoDialPreview"], out AutoDialPreview)) AutoDialPreview = false;
                // This local hides the AvailableVoice field, which this constructor does not
                // assign. The local only supplies the fallback for IndirectAvailable.
                bool AvailableVoice;
                bool.TryParse(ownerApp.Settings["indirectAvailableVoice"], out AvailableVoice);
                // If indirectAvailable is missing or unparsable, the indirectAvailableVoice value
                // is used instead. Example: no indirectAvailable and indirectAvailableVoice "true"
                // gives IndirectAvailable = true.
                if (!bool.TryParse(ownerApp.Settings["indirectAvailable"], out IndirectAvailable)) IndirectAvailable = AvailableVoice;
                // This assignment is overwritten by the int.TryParse below, which writes 0 on
                // failure. The -1 is restored inside the failure branch.
                AutoReady = -1;
                bool readyBoolean;
                // autoReady accepts either an integer or a boolean. "15" gives 15, "true" gives 0,
                // and "false", a missing value or "abc" give -1.
                if (!int.TryParse(ownerApp.Settings["autoReady"], out AutoReady))
                {
                    AutoReady = -1;
                    if (bool.TryParse(ownerApp.Settings["autoReady"], out readyBoolean))
                        if (readyBoolean) AutoReady = 0;
                }
                // Same integer-or-boolean rule as autoReady. For example "true" gives 0 and "no"
                // gives -1.
                if (!int.TryParse(ownerApp.Settings["autoReadyAfterForcePause"], out AutoReadyAfterForcePause))
                {
                    AutoReadyAfterForcePause = -1;
                    if (bool.TryParse(ownerApp.Settings["autoReadyAfterForcePause"], out readyBoolean))
                        if (readyBoolean) AutoReadyAfterForcePause = 0;
                }
                if (!bool.TryParse(ownerApp.Settings["autoRedial"], out AutoRedial)) AutoRedial = false;
                // forceV2 can only switch V2 on. A session whose browser is the Custom family at
                // version 2 or above is V2 regardless of the setting.
                if (!bool.TryParse(ownerApp.Settings["forceV2"], out IsV2)) IsV2 = false;
                if (ownerSession is HttpSession)
                    if (((HttpSession)ownerSession).Browser.Family == Browser.Browsers.Custom)
                        if (((HttpSession)ownerSession).Browser.Version >= 2)
                        {
                            IsV2 = true;
                        }
                // Handlers are bound to the owning ClientApp instance through the delegates.
                // ActionInfo entries hold those delegates, not the weak reference.
                StandardActions.Add(CommandCodes.WaitForCall, new ActionInfo((ActionHandler)ownerApp.ProcessActionAvailableVoice));
                StandardActions.Add(CommandCodes.WaitForMail, new ActionInfo((ActionHandler)ownerApp.ProcessActionAvailableMail));
                StandardActions.Add(CommandCodes.WaitForChat, new ActionInfo((ActionHandler)ownerApp.ProcessActionAvailableChat));
                StandardActions.Add(CommandCodes.Pause, new ActionInfo((ActionHandler)ownerApp.ProcessActionPause));
                StandardActions.Add(CommandCodes.SearchMode, new ActionInfo((ActionHandler)ownerApp.ProcessActionSearchMode));
                StandardActions.Add(CommandCodes.VoiceNewCall, new ActionInfo((ActionHandler)ownerApp.ProcessActionVoiceNewCall));
                StandardActions.Add(CommandCodes.VoiceHold, new ActionInfo((ActionHandler)ownerApp.ProcessActionVoiceHold));
                StandardActions.Add(CommandCodes.VoiceRetrieve, new ActionInfo((ActionHandler)ownerApp.ProcessActionVoiceRetrieve));
                StandardActions.Add(CommandCodes.VoiceHangup, new ActionInfo((ActionHandler)ownerApp.ProcessActionVoiceHangup));
                StandardActions.Add(CommandCodes.VoiceTransfer, new ActionInfo((ActionHandler)ownerApp.ProcessActionVoiceTransfer));
                StandardActions.Add(CommandCodes.VoiceForward, new ActionInfo((ActionHandler)ownerApp.ProcessActionVoiceForward));
                StandardActions.Add(CommandCodes.VoiceConference, new ActionInfo((ActionHandler)ownerApp.ProcessActionVoiceConference));
                StandardActions.Add(CommandCodes.ExternalSpy, new ActionInfo((ActionHandler)ownerApp.ProcessActionVoiceExternalSpy));
                StandardActions.Add(CommandCodes.VoiceRecord, new ActionInfo((ActionHandler)ownerApp.ProcessActionVoiceRecord));
                StandardActions.Add(CommandCodes.StartScript, new ActionInfo((ActionHandler)ownerApp.ProcessActionStartScript));
                StandardActions.Add(CommandCodes.TerminateContact, new ActionInfo((ActionHandler)ownerApp.ProcessActionTerminateContact));
                StandardActions.Add(CommandCodes.PriorityPickup, new ActionInfo((ActionHandler)ownerApp.ProcessActionPriorityPickup));
                StandardActions.Add(CommandCodes.MailReply, new ActionInfo((ActionHandler)ownerApp.ProcessActionMailReply));
                StandardActions.Add(CommandCodes.MailReplySender, new ActionInfo((ActionHandler)ownerApp.ProcessActionMailReplySender));
                StandardActions.Add(CommandCodes.MailForward, new ActionInfo((ActionHandler)ownerApp.ProcessActionMailForward));
                StandardActions.Add(CommandCodes.ChatHold, new ActionInfo((ActionHandler)ownerApp.ProcessActionChatHold));
                StandardActions.Add(CommandCodes.ChatRetrieve, new ActionInfo((ActionHandler)ownerApp.ProcessActionChatRetrieve));
                StandardActions.Add(CommandCodes.ChatHangup, new ActionInfo((ActionHandler)ownerApp.ProcessActionChatHangup));
                StandardActions.Add(CommandCodes.ChatForward, new ActionInfo((ActionHandler)ownerApp.ProcessActionChatForward));
                StandardActions.Add(CommandCodes.ChatSpy, new ActionInfo((ActionHandler)ownerApp.ProcessActionChatSpy));
                StandardActions.Add(CommandCodes.VoiceListen, new ActionInfo((ActionHandler)ownerApp.ProcessActionVoiceListen));
                StandardActions.Add(CommandCodes.ViewScreen, new ActionInfo((ActionHandler)ownerApp.ProcessActionViewScreen));
                StandardActions.Add(CommandCodes.SupervisionSelect, new ActionInfo((ActionHandler)ownerApp.ProcessActionSupervisionSelect));
                StandardActions.Add(CommandCodes.RecordingSelect, new ActionInfo((ActionHandler)ownerApp.ProcessActionRecordingSelect));
                // These six commands exist only for V2 sessions. A non-V2 session has no table
                // entry for them at all, rather than a disabled one.
                if (IsV2)
                {
                    StandardActions.Add(CommandCodes.RequestAssistance, new ActionInfo((ActionHandler)ownerApp.ProcessActionRequestAssistance));
                    StandardActions.Add(CommandCodes.Ready, new ActionInfo((ActionHandler)ownerApp.ProcessActionReady));
                    StandardActions.Add(CommandCodes.SendMessage, new ActionInfo((ActionHandler)ownerApp.ProcessActionSendMessage));
                    StandardActions.Add(CommandCodes.ShowHistory, new ActionInfo((ActionHandler)ownerApp.ProcessActionShowHistory));
                    StandardActions.Add(CommandCodes.SetQualification, new ActionInfo((ActionHandler)ownerApp.ProcessActionSetQualification));
                    StandardActions.Add(CommandCodes.Extend, new ActionInfo((ActionHandler)ownerApp.ProcessActionExtend));
                }
                // Registered for every session, after the V2 block.
                StandardActions.Add(CommandCodes.VoicemailListen, new ActionInfo((ActionHandler)ownerApp.ProcessActionVoicemailListen));
                StandardActions.Add(CommandCodes.RecordingListen, new ActionInfo((ActionHandler)ownerApp.ProcessActionRecordingListen));
                StandardActions.Add(CommandCodes.LastConversationListen, new ActionInfo((ActionHandler)ownerApp.ProcessActionLastConversationListen));
                StandardActions.Add(CommandCodes.ForbidRecording, new ActionInfo((ActionHandler)ownerApp.ProcessActionForbidRecording));
                StandardActions.Add(CommandCodes.SuspendRecording, new ActionInfo((ActionHandler)ownerApp.ProcessActionSuspendRecording));
                StandardActions.Add(CommandCodes.ContactPickup, new ActionInfo((ActionHandler)ownerApp.ProcessActionContactPickup));
            }
            /// <summary>
            /// Valid is cleared first, so a null or inactive agent leaves Valid false. The identity
            /// fields keep whatever values they held before.
            /// </summary>
            internal void FillAdminData(Agent adminData)
            {
                Valid = false;
                if (adminData == null) return;
                if (!adminData.Active) return;
                Valid = true;
                AgentID = adminData.Id;
                Account = adminData.Account;
                Description = adminData.DisplayText;
                // The admin Description becomes the name unless it is empty or contains '{'. In
                // that case first and last name are joined and trimmed. Example: Description
                // "{x}", FirstName "Lee", LastName empty gives "Lee".
                Name = (string.IsNullOrEmpty(adminData.Description) || adminData.Description.Contains("{")) ? string.Format("{0} {1}", adminData.FirstName, adminData.LastName).Trim() : adminData.Description;
                // Level 0 or any negative level hides numbers; level 1 or higher shows them.
                HideNumbers = adminData.CustomerVisibilityLevel < 1;
            }
            /// <summary>
            /// Returns false both when the owning app is gone and when the account has no active
            /// agent. The caller cannot tell the two apart.
            /// </summary>
            public bool ReadAdminByAccount(string account)
            {
                ClientApp ca = m_ClientAppRef.IsAlive ? (ClientApp)m_ClientAppRef.Target : null;
                if (ca == null) return false;
                FillAdminData(ca.m_AdminAccess.GetAgentByAccount(account));
                return Valid;
            }
            /// <summary>
            /// Same as ReadAdminByAccount, but looks up by agent id.
            /// </summary>
            public bool ReadAdmin(string id)
            {
                ClientApp ca = m_ClientAppRef.IsAlive ? (ClientApp)m_ClientAppRef.Target : null;
                if (ca == null) return false;
                FillAdminData(ca.m_AdminAccess.GetAgent(id));
                return Valid;
            }
            /// <summary>
            /// Uses the current AgentID, so it reflects whichever agent was last read. The result
            /// is false when the app is gone.
            /// </summary>
            public bool ReadAdminPowerFlag(string activityId, string queueId)
            {
                ClientApp ca = m_ClientAppRef.IsAlive ? (ClientApp)m_ClientAppRef.Target : null;
                if (ca == null) return false;
                return ca.m_AdminAccess.AgentPowerFlag(AgentID, activityId, queueId);
            }
            /// <summary>
            /// Same lookup pattern as ReadAdminPowerFlag, asking for the full flag instead.
            /// </summary>
            public bool ReadAdminFullFlag(string activityId, string queueId)
            {
                ClientApp ca = m_ClientAppRef.IsAlive ? (ClientApp)m_ClientAppRef.Target : null;
                if (ca == null) return false;
                return ca.m_AdminAccess.AgentFullFlag(AgentID, activityId, queueId);
            }
            /// <summary>
            /// Queries admin access on every read rather than caching. It yields null when no
            /// AgentID is set, the app is gone, or the agent is missing or inactive.
            /// </summary>
            public object AdminAgent
            {
                get
                {
                    if (string.IsNullOrEmpty(AgentID)) return null;
                    ClientApp ca = m_ClientAppRef.IsAlive ? (ClientApp)m_ClientAppRef.Target : null;
                    if (ca == null) return null;
                    Agent ag = ca.m_AdminAccess.GetAgent(AgentID);
                    if (ag == null || !ag.Active) return null;
                    return ag;
                }
            }

            /// <summary>
            /// The guard checks AgentID, but the lookup uses Extension. A phone whose State is
            /// below ObjectState.Ready is treated as absent.
            /// </summary>
            public object AdminPhone
            {
                get
                {
                    if (string.IsNullOrEmpty(AgentID)) return null;
                    ClientApp ca = m_ClientAppRef.IsAlive ? (ClientApp)m_ClientAppRef.Target : null;
                    if (ca == null) return null;
                    Phone ph = ca.m_AdminAccess.GetPhoneByCode(Extension);
                    if (ph == null || ph.State < (int)ObjectState.Ready) return null;
                    return ph;
                }
            }
            /// <summary>
            /// Supervision selection and counters, set and read by the supervision handlers.
            /// </summary>
            public string SelectedRecording;
            public ZalriRex.SupervisionCategory SupervisionSelectedObjectType;
            public string SupervisionSelectedAgentId;
            public string SupervisionSelectedObjectId;
            public int SupervisionSelectedProperty;
            public string SupervisionVoiceListenTarget;
            public string SupervisionViewScreenTarget;
            public int SupervisorsListening;
            public int SupervisorsSelecting;
            public int SupervisorsViewing;
            public Uri InitialUri;
            /// <summary>
            /// Overwrites the stored URI with the latest request's URL on each call.
            /// </summary>
            internal void UpdateRequestInfo(IHttpRequest request)
            {
                InitialUri = request.Url;
            }
        }
        /// <summary>
        /// Bit values that can be combined. For example Team | Agent is 0x06, and None (0) means no
        /// destination.
        /// </summary>
        [Flags]
        public enum MessageDestinations
        {
            None = 0x00,
            Supervisors = 0x01,
            Team = 0x02,
            Agent = 0x04,
            Queue = 0x08,
            Campaign = 0x10,
        };
        /// <summary>
        /// Sent as its integer value by AgentMessageEvent: Default is 0, HelpRequest 1, up to
        /// ChatEnd 5.
        /// </summary>
        public enum MessageType
        {
            Default = 0,
            HelpRequest,
            Warning,
            Alert,
            Chat,
            ChatEnd,
        }
        /// <summary>
        /// Does nothing when dialId is null. The catch swallows every exception, including one from
        /// logging, so the caller never learns whether the trigger succeeded.
        /// </summary>
        private void DispatchSystemAction(string dialId, QualificationAction action, DateTime time, string activityChange)
        {
            try
            {
                if (dialId != null)
                    switch (action)
                    {
                        // These four time-based actions pass the time to the dispatcher. Every
                        // other action uses the no-time trigger and drops the time argument.
                        case QualificationAction.Callback:
                        case QualificationAction.RetryAt:
                        case QualificationAction.RetryNotBefore:
                        case QualificationAction.TargetedCallback:
                            // Argument order matters to the receiving item: action as an int, then
                            // time, then activityChange.
                            m_Dispatcher.TriggerItem(DispatcherItemTypes.Dial, dialId, "@@SystemActionTimeBased", new object[] { (int)action, time, activityChange });
                            BaseApplication.Monitoring.Log(string.Format("Triggering @@SystemActionTimeBased  {0} {1} {2} {3}", dialId, action, time, activityChange), "CrBelnoliaClient");
                            break;
                        default:
                            // Same as the time-based trigger, minus the time: action as an int,
                            // then activityChange.
                            m_Dispatcher.TriggerItem(DispatcherItemTypes.Dial, dialId, "@@SystemActionNoTime", new object[] { (int)action, activityChange });
                            BaseApplication.Monitoring.Log(string.Format("Triggering @@SystemActionNoTime {0} {1} {2}", dialId, action, activityChange), "CrBelnoliaClient");
                            break;
                    }
            }
            catch
            {

            }
        }

        /// <summary>
        /// On start the payload is "1,supervisor,[ip1;ip2],[addon1;addon2]", with each IP and addon
        /// escaped but the supervisor id unescaped. On stop it is "0,supervisor". The arrays are
        /// only touched on start, where a null array makes Select throw.
        /// </summary>
        private class ViewServerOperation : BaseSessionEvent
        {
            public ViewServerOperation(string strSupervisor, bool start, string[] ipAddresses, string[] addons) : base(new object[] {
                ((int)EventCodes.ViewServerOperation).ToString(),
                start ? string.Format("1,{0},[{1}],[{2}]", strSupervisor, string.Join(";", ipAddresses.Select(a => GlobalObject.escape(a))), string.Join(";", addons.Select(a => GlobalObject.escape(a)))) : string.Format("0,{0}", strSupervisor)
            })
            {
            }
        }

        /// <summary>
        /// Lists addons before IP addresses, the reverse of ViewServerOperation. Example start
        /// payload: "1,[addon],[ip]"; stop sends just "0".
        /// </summary>
        private class Watch : BaseSessionEvent
        {
            public Watch(bool start, string[] addons, string[] ipAddresses) : base(new object[] {
                ((int)EventCodes.AgentWatchEvent).ToString(),
                start ? string.Format("1,[{0}],[{1}]", string.Join(";", addons.Select(a => GlobalObject.escape(a))), string.Join(";", ipAddresses.Select(a => GlobalObject.escape(a)))) : "0"
            })
            {
            }
        }

        /// <summary>
        /// Commands are joined with ';' without escaping. Example: object "O7" with commands a and
        /// b gives "O7,[a;b]".
        /// </summary>
        private class SelectionRelatedCommands : BaseSessionEvent
        {
            public SelectionRelatedCommands(string objectid, IEnumerable<string> commands) : base(new object[] {
                ((int)EventCodes.SelectionRelatedCommands).ToString(),
                string.Format("{0},[{1}]", objectid, string.Join(";", commands))
            })
            {
            }
        }

        /// <summary>
        /// Sends AgentInfoEvent with a payload the caller has already formatted; nothing is escaped
        /// here.
        /// </summary>
        private class ContactDataEvent : BaseSessionEvent
        {
            public ContactDataEvent(string parameters) : base(new object[] {
                ((int)EventCodes.AgentInfoEvent).ToString(),
                parameters
            })
            {
            }
        }

        /// <summary>
        /// Caller-formatted payload under the ContactOffered code.
        /// </summary>
        private class ContactOfferedEvent : BaseSessionEvent
        {
            public ContactOfferedEvent(string parameters) : base(new object[] {
                ((int)EventCodes.ContactOffered).ToString(),
                parameters
            })
            {
            }
        }

        /// <summary>
        /// Caller-formatted payload under the ContactWithdrawn code.
        /// </summary>
        private class ContactWithdrawnEvent : BaseSessionEvent
        {
            public ContactWithdrawnEvent(string parameters) : base(new object[] {
                ((int)EventCodes.ContactWithdrawn).ToString(),
                parameters
            })
            {
            }
        }

        private class ContactStateEvent : BaseSessionEvent
        {
            /// <summary>
            /// A contact in state 'C' that is on hold is reported as "H". Example: id 42, state
            /// 'C', on hold gives "42,H"; any other state is sent as its character.
            /// </summary>
            public ContactStateEvent(ContactInfo contactInfo) : base(new object[] {
                ((int)EventCodes.ContactState).ToString(),
                string.Format("{0},{1}", contactInfo.Id, ((contactInfo.State == 'C') && (contactInfo.OnHold)) ? "H" : contactInfo.State.ToString())
            })
            {
            }
        }

        private class ClientStateEvent : BaseSessionEvent
        {
            /// <summary>
            /// Without detail only the numeric state code is sent, for example "3". With detail the
            /// code and detail are joined by ';', for example "3;detail".
            /// </summary>
            public ClientStateEvent(AgentsStateCode stateCode, string stateDetail = null) : base(new object[] {
                ((int)EventCodes.ClientState).ToString(),
                string.IsNullOrEmpty(stateDetail) ? ((int)stateCode).ToString() : string.Format("{0};{1}", ((int)stateCode).ToString(), stateDetail)
            })
            {
            }
        }

        /// <summary>
        /// Caller-formatted payload under the AgentQueueStateEvent code.
        /// </summary>
        private class AgentQueueStateEvent : BaseSessionEvent
        {
            public AgentQueueStateEvent(string parameters) : base(new object[] {
                ((int)EventCodes.AgentQueueStateEvent).ToString(),
                parameters
            })
            {
            }
        }

        /// <summary>
        /// Caller-formatted payload under the AgentDialInfoEvent code.
        /// </summary>
        private class AgentDialInfoEvent : BaseSessionEvent
        {
            public AgentDialInfoEvent(string parameters) : base(new object[] {
                ((int)EventCodes.AgentDialInfoEvent).ToString(),
                parameters
            })
            {
            }
        }

        /// <summary>
        /// Keeps SourceId, DataKey and Data alongside the serialized payload so the copy
        /// constructor can rebuild it. A null DataKey marks a removal event.
        /// </summary>
        private class SupervisionEvent : BaseSessionEvent
        {
            internal string SourceId;
            internal string DataKey;
            internal string[] Data;
            /// <summary>
            /// Data update, for example "A1", "st", {"x","y"} gives "A1,st,x,y". With null data the
            /// payload is "A1,st". The swap key is the plain concatenation "A1st".
            /// </summary>
            public SupervisionEvent(string sourceId, string dataKey, string[] data) : base(new object[] {
                ((int)EventCodes.Supervision).ToString(),
                string.Format("{0},{1}{2}", sourceId, dataKey, data == null ? "" : string.Format(",{0}", string.Join(",", data)))
            })
            {
                SetSwapKey(sourceId + dataKey);
                SourceId = sourceId;
                DataKey = dataKey;
                Data = data;
            }

            /// <summary>
            /// Removal with parameters, for example "A1,p1,p2". No DataKey is stored and no swap
            /// key is set.
            /// </summary>
            public SupervisionEvent(string sourceId, string[] parameters) : base(new object[] {
                ((int)EventCodes.RemoveSupervisionData).ToString(),
                string.Format("{0}{1}", sourceId, parameters == null ? "" : string.Format(",{0}", string.Join(",", parameters)))
            })
            {
                SourceId = sourceId;
                Data = parameters;
            }

            /// <summary>
            /// Removal identified by source id alone. The payload is just the id.
            /// </summary>
            public SupervisionEvent(string sourceId) : base(new object[] {
                ((int)EventCodes.RemoveSupervisionData).ToString(),
                sourceId
            })
            {
                SourceId = sourceId;
            }

            /// <summary>
            /// Rebuilds an event from its stored fields. A null DataKey selects the removal code,
            /// otherwise the Supervision code. The payload layout matches the constructor that
            /// produced the source, and the source's swap key is carried over.
            /// </summary>
            public SupervisionEvent(SupervisionEvent sourceEvent) : base(new object[] {
                (sourceEvent.DataKey == null ? ((int)EventCodes.RemoveSupervisionData) : ((int)EventCodes.Supervision)).ToString(),
                string.Format("{0}{1}{2}", sourceEvent.SourceId, sourceEvent.DataKey == null ? "" : string.Format(",{0}", sourceEvent.DataKey), sourceEvent.Data == null ? "" : string.Format(",{0}", string.Join(",", sourceEvent.Data)))
            })
            {
                SetSwapKey(sourceEvent.SwapKey);
                SourceId = sourceEvent.SourceId;
                DataKey = sourceEvent.DataKey;
                Data = sourceEvent.Data;
            }
        }

        private class AgentProgressEvent : BaseSessionEvent
        {
            /// <summary>
            /// Escapes the command, description and units, but not the numbers. Example: "cmd",
            /// "load", 3, 10, "s" gives "cmd,load,3,10,s".
            /// </summary>
            public AgentProgressEvent(string relatedCommand, string description, int currentValue, int maxValue, string units) : base(new object[] {
                ((int)EventCodes.AgentProgress).ToString(),
                string.Format("{0},{1},{2},{3},{4}", GlobalObject.escape(relatedCommand), GlobalObject.escape(description), currentValue.ToString(), maxValue.ToString(), GlobalObject.escape(units))
            })
            {
            }

            /// <summary>
            /// Short form without max value and units, for example "cmd,load,3".
            /// </summary>
            public AgentProgressEvent(string relatedCommand, string description, int currentValue) : base(new object[] {
                ((int)EventCodes.AgentProgress).ToString(),
                string.Format("{0},{1},{2}", GlobalObject.escape(relatedCommand), GlobalObject.escape(description), currentValue.ToString())
            })
            {
            }
        }

        private class AgentWarningEvent : BaseSessionEvent
        {
            /// <summary>
            /// The numeric warning code comes first, followed by each escaped element. With no
            /// elements the payload is the code alone.
            /// </summary>
            public AgentWarningEvent(WarningCodes warningcode, params String[] warningElements) : base(new object[] {
                ((int)EventCodes.AgentWarningEvent).ToString(),
                string.Join(",", (new [] { ((int)warningcode).ToString() }).Concat(from e in warningElements select GlobalObject.escape(e)))
            })
            {
            }
        }

        private class AgentOOBInfoEvent : BaseSessionEvent
        {
            /// <summary>
            /// Description is sent as given, without escaping.
            /// </summary>
            public AgentOOBInfoEvent(string description) : base(new object[] {
                ((int)EventCodes.AgentOOBInfoEvent).ToString(),
                description
            })
            {
            }
        }

        private class AgentForcePauseEvent : BaseSessionEvent
        {
            /// <summary>
            /// Escaped description, then the numeric reason.
            /// </summary>
            public AgentForcePauseEvent(string description, int reason) : base(new object[] {
                ((int)EventCodes.AgentForcePauseEvent).ToString(),
                string.Format("{0},{1}", GlobalObject.escape(description), reason.ToString())
            })
            {
            }
        }

        /// <summary>
        /// Sends the agent's full team list each time teams change.
        /// </summary>
        private class AgentTeamsChangedEvent : BaseSessionEvent
        {
            public AgentTeamsChangedEvent(TeamCollection teams) : base(new object[] {
                ((int)EventCodes.AgentTeamsChangedEvent).ToString(),
                FormatTeamList(teams)
            })
            {
            }

            /// <summary>
            /// Flattens each team into id, active flag ('1' or '0') and escaped description, all
            /// joined by commas. Example: two teams give "T1,1,Sales,T2,0,Support", and an empty
            /// collection gives "". The 50-per-team figure only sets the initial buffer size.
            /// </summary>
            protected static string FormatTeamList(TeamCollection teams)
            {
                var len = teams.Count * 50;
                var result = new StringBuilder(len);
                for (int i = 0; i < teams.Count; ++i)
                {
                    if (i > 0) result.Append(',');
                    result.Append(teams[i].TeamId).Append(',').Append(teams[i].Active ? '1' : '0').Append(',').Append(GlobalObject.escape(teams[i].Description));
                }
                return result.ToString();
            }
        }

        private class AgentMessageEvent : BaseSessionEvent
        {
            /// <summary>
            /// Six fields: the type as an integer, then from, from description, to, to description
            /// and message, each escaped.
            /// </summary>
            public AgentMessageEvent(MessageType messageType, String from, String fromDescription, String to, String toDescription, String message) : base(new object[] {
                ((int)EventCodes.AgentMessageEvent).ToString(),
                string.Format("{0},{1},{2},{3},{4},{5}", ((int)messageType).ToString(), GlobalObject.escape(from), GlobalObject.escape(fromDescription), GlobalObject.escape(to), GlobalObject.escape(toDescription), GlobalObject.escape(message))
            })
            {
            }
        }

        private class ChatSpyMessageEvent : BaseSessionEvent
        {
            /// <summary>
            /// The type and flags are sent as plain integers; from, to and content are escaped.
            /// </summary>
            public ChatSpyMessageEvent(int messageType, string from, string to, int flags, string content) : base(new object[] {
                ((int)EventCodes.AgentChatSpyEvent).ToString(),
                string.Format("{0},{1},{2},{3},{4}", messageType.ToString(), GlobalObject.escape(from), GlobalObject.escape(to), flags.ToString(), GlobalObject.escape(content))
            })
            {
            }
        }
    }

    /// <summary>
    /// Holds the same three values that SupervisionEvent stores: source id, data key and data.
    /// </summary>
    class SupervisionLoopItem
    {
        internal string SourceId;
        internal string DataKey;
        internal string[] Data;
    }
}
