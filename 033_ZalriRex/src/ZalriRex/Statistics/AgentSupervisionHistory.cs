using ZalriRex.Supervision;
using System;
using System.Collections.Generic;
using ZalriRex.Data;

namespace ZalriRex.Statistics
    {
    /// <summary>
    /// What an agent did since login or the last reset: how often and how long in each state, in each action by media and direction, and the contacts handled; published under "@@History".
    /// </summary>
    [Serializable, DispatcherSerializable(KeyName = "@@History", Prefix = "History")]
    public class AgentSupervisionHistory : SupervisionBaseClass
        {
        private int m_Online;
        [DispatcherSerializableField]
        public int Online
            {
            get { return m_Online; }
            set { if (m_Online != value) Update = true; m_Online = value; }
            }

        private TimeSpan m_OnlineTime;
        [DispatcherSerializableField]
        public TimeSpan OnlineTime
            {
            get { return m_OnlineTime; }
            set { if (m_OnlineTime != value) Update = true; m_OnlineTime = value; }
            }

        private int m_Pause;
        [DispatcherSerializableField]
        public int Pause
            {
            get { return m_Pause; }
            set { if (m_Pause != value) Update = true; m_Pause = value; }
            }

        private TimeSpan m_PauseTime;
        [DispatcherSerializableField]
        public TimeSpan PauseTime
            {
            get { return m_PauseTime; }
            set { if (m_PauseTime != value) Update = true; m_PauseTime = value; }
            }

        private int m_Waiting;
        [DispatcherSerializableField]
        public int Waiting
            {
            get { return m_Waiting; }
            set { if (m_Waiting != value) Update = true; m_Waiting = value; }
            }

        private TimeSpan m_WaitingTime;
        [DispatcherSerializableField]
        public TimeSpan WaitingTime
            {
            get { return m_WaitingTime; }
            set { if (m_WaitingTime != value) Update = true; m_WaitingTime = value; }
            }

        private int m_Preview;
        [DispatcherSerializableField]
        public int Preview
            {
            get { return m_Preview; }
            set { if (m_Preview != value) Update = true; m_Preview = value; }
            }

        private TimeSpan m_PreviewTime;
        [DispatcherSerializableField]
        public TimeSpan PreviewTime
            {
            get { return m_PreviewTime; }
            set { if (m_PreviewTime != value) Update = true; m_PreviewTime = value; }
            }

        private int m_Alerting;
        [DispatcherSerializableField]
        public int Alerting
            {
            get { return m_Alerting; }
            set { if (m_Alerting != value) Update = true; m_Alerting = value; }
            }

        private TimeSpan m_AlertingTime;
        [DispatcherSerializableField]
        public TimeSpan AlertingTime
            {
            get { return m_AlertingTime; }
            set { if (m_AlertingTime != value) Update = true; m_AlertingTime = value; }
            }

        private int m_Wrapup;
        [DispatcherSerializableField]
        public int Wrapup
            {
            get { return m_Wrapup; }
            set { if (m_Wrapup != value) Update = true; m_Wrapup = value; }
            }

        private TimeSpan m_WrapupTime;
        [DispatcherSerializableField]
        public TimeSpan WrapupTime
            {
            get { return m_WrapupTime; }
            set { if (m_WrapupTime != value) Update = true; m_WrapupTime = value; }
            }

        private int m_Off;
        [DispatcherSerializableField]
        public int Off
            {
            get { return m_Off; }
            set { if (m_Off != value) Update = true; m_Off = value; }
            }

        private TimeSpan m_OffTime;
        [DispatcherSerializableField]
        public TimeSpan OffTime
            {
            get { return m_OffTime; }
            set { if (m_OffTime != value) Update = true; m_OffTime = value; }
            }

        private TimeSpan m_WrapupActionTime;
        [DispatcherSerializableField]
        public TimeSpan WrapupActionTime
            {
            get { return m_WrapupActionTime; }
            set { if (m_WrapupActionTime != value) Update = true; m_WrapupActionTime = value; }
            }

        private int m_OnlineActionInbound;
        [DispatcherSerializableField]
        public int OnlineActionInbound
            {
            get { return m_OnlineActionInbound; }
            set { if (m_OnlineActionInbound != value) Update = true; m_OnlineActionInbound = value; }
            }

        private TimeSpan m_OnlineActionInboundTime;
        [DispatcherSerializableField]
        public TimeSpan OnlineActionInboundTime
            {
            get { return m_OnlineActionInboundTime; }
            set { if (m_OnlineActionInboundTime != value) Update = true; m_OnlineActionInboundTime = value; }
            }

        private int m_WrapupActionInbound;
        [DispatcherSerializableField]
        public int WrapupActionInbound
            {
            get { return m_WrapupActionInbound; }
            set { if (m_WrapupActionInbound != value) Update = true; m_WrapupActionInbound = value; }
            }

        private TimeSpan m_WrapupActionInboundTime;
        [DispatcherSerializableField]
        public TimeSpan WrapupActionInboundTime
            {
            get { return m_WrapupActionInboundTime; }
            set { if (m_WrapupActionInboundTime != value) Update = true; m_WrapupActionInboundTime = value; }
            }

        private int m_OnlineActionOutbound;
        [DispatcherSerializableField]
        public int OnlineActionOutbound
            {
            get { return m_OnlineActionOutbound; }
            set { if (m_OnlineActionOutbound != value) Update = true; m_OnlineActionOutbound = value; }
            }

        private TimeSpan m_OnlineActionOutboundTime;
        [DispatcherSerializableField]
        public TimeSpan OnlineActionOutboundTime
            {
            get { return m_OnlineActionOutboundTime; }
            set { if (m_OnlineActionOutboundTime != value) Update = true; m_OnlineActionOutboundTime = value; }
            }

        private int m_WrapupActionOutbound;
        [DispatcherSerializableField]
        public int WrapupActionOutbound
            {
            get { return m_WrapupActionOutbound; }
            set { if (m_WrapupActionOutbound != value) Update = true; m_WrapupActionOutbound = value; }
            }

        private TimeSpan m_WrapupActionOutboundTime;
        [DispatcherSerializableField]
        public TimeSpan WrapupActionOutboundTime
            {
            get { return m_WrapupActionOutboundTime; }
            set { if (m_WrapupActionOutboundTime != value) Update = true; m_WrapupActionOutboundTime = value; }
            }

        private int m_OnlineActionEMail;
        [DispatcherSerializableField]
        public int OnlineActionEMail
            {
            get { return m_OnlineActionEMail; }
            set { if (m_OnlineActionEMail != value) Update = true; m_OnlineActionEMail = value; }
            }

        private TimeSpan m_OnlineActionEMailTime;
        [DispatcherSerializableField]
        public TimeSpan OnlineActionEMailTime
            {
            get { return m_OnlineActionEMailTime; }
            set { if (m_OnlineActionEMailTime != value) Update = true; m_OnlineActionEMailTime = value; }
            }

        private int m_WrapupActionEMail;
        [DispatcherSerializableField]
        public int WrapupActionEMail
            {
            get { return m_WrapupActionEMail; }
            set { if (m_WrapupActionEMail != value) Update = true; m_WrapupActionEMail = value; }
            }

        private TimeSpan m_WrapupActionEMailTime;
        [DispatcherSerializableField]
        public TimeSpan WrapupActionEMailTime
            {
            get { return m_WrapupActionEMailTime; }
            set { if (m_WrapupActionEMailTime != value) Update = true; m_WrapupActionEMailTime = value; }
            }

        private int m_OnlineActionChat;
        [DispatcherSerializableField]
        public int OnlineActionChat
            {
            get { return m_OnlineActionChat; }
            set { if (m_OnlineActionChat != value) Update = true; m_OnlineActionChat = value; }
            }

        private TimeSpan m_OnlineActionChatTime;
        [DispatcherSerializableField]
        public TimeSpan OnlineActionChatTime
            {
            get { return m_OnlineActionChatTime; }
            set { if (m_OnlineActionChatTime != value) Update = true; m_OnlineActionChatTime = value; }
            }

        private int m_WrapupActionChat;
        [DispatcherSerializableField]
        public int WrapupActionChat
            {
            get { return m_WrapupActionChat; }
            set { if (m_WrapupActionChat != value) Update = true; m_WrapupActionChat = value; }
            }

        private TimeSpan m_WrapupActionChatTime;
        [DispatcherSerializableField]
        public TimeSpan WrapupActionChatTime
            {
            get { return m_WrapupActionChatTime; }
            set { if (m_WrapupActionChatTime != value) Update = true; m_WrapupActionChatTime = value; }
            }

        private int m_ContactHandled;
        [DispatcherSerializableField]
        public int ContactHandled
            {
            get { return m_ContactHandled; }
            set { if (m_ContactHandled != value) Update = true; m_ContactHandled = value; }
            }

        private TimeSpan m_ContactHandledTime;
        [DispatcherSerializableField]
        public TimeSpan ContactHandledTime
            {
            get { return m_ContactHandledTime; }
            set { if (m_ContactHandledTime != value) Update = true; m_ContactHandledTime = value; }
            }

        private int m_ContactInboundHandled;
        [DispatcherSerializableField]
        public int ContactInboundHandled
            {
            get { return m_ContactInboundHandled; }
            set { if (m_ContactInboundHandled != value) Update = true; m_ContactInboundHandled = value; }
            }

        private TimeSpan m_ContactInboundHandledTime;
        [DispatcherSerializableField]
        public TimeSpan ContactInboundHandledTime
            {
            get { return m_ContactInboundHandledTime; }
            set { if (m_ContactInboundHandledTime != value) Update = true; m_ContactInboundHandledTime = value; }
            }

        private int m_ContactOutboundHandled;
        [DispatcherSerializableField]
        public int ContactOutboundHandled
            {
            get { return m_ContactOutboundHandled; }
            set { if (m_ContactOutboundHandled != value) Update = true; m_ContactOutboundHandled = value; }
            }

        private TimeSpan m_ContactOutboundHandledTime;
        [DispatcherSerializableField]
        public TimeSpan ContactOutboundHandledTime
            {
            get { return m_ContactOutboundHandledTime; }
            set { if (m_ContactOutboundHandledTime != value) Update = true; m_ContactOutboundHandledTime = value; }
            }

        private int m_ContactEMailHandled;
        [DispatcherSerializableField]
        public int ContactEMailHandled
            {
            get { return m_ContactEMailHandled; }
            set { if (m_ContactEMailHandled != value) Update = true; m_ContactEMailHandled = value; }
            }

        private TimeSpan m_ContactEMailHandledTime;
        [DispatcherSerializableField]
        public TimeSpan ContactEMailHandledTime
            {
            get { return m_ContactEMailHandledTime; }
            set { if (m_ContactEMailHandledTime != value) Update = true; m_ContactEMailHandledTime = value; }
            }

        private int m_ContactChatHandled;
        [DispatcherSerializableField]
        public int ContactChatHandled
            {
            get { return m_ContactChatHandled; }
            set { if (m_ContactChatHandled != value) Update = true; m_ContactChatHandled = value; }
            }

        private TimeSpan m_ContactChatHandledTime;
        [DispatcherSerializableField]
        public TimeSpan ContactChatHandledTime
            {
            get { return m_ContactChatHandledTime; }
            set { if (m_ContactChatHandledTime != value) Update = true; m_ContactChatHandledTime = value; }
            }

        private int m_ContactMsgReceived;
        [DispatcherSerializableField]
        public int ContactMsgReceived
            {
            get { return m_ContactMsgReceived; }
            set { if (m_ContactMsgReceived != value) Update = true; m_ContactMsgReceived = value; }
            }

        private int m_ContactMsgSend;
        [DispatcherSerializableField]
        public int ContactMsgSend
            {
            get { return m_ContactMsgSend; }
            set { if (m_ContactMsgSend != value) Update = true; m_ContactMsgSend = value; }
            }
        }
    }
