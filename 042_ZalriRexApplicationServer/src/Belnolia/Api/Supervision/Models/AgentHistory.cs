using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Supervision.Models
{
    /// <summary>
    /// What an agent did since login or the last reset (counts and durations), as published under
    /// "@@History". DataMember Order is the position of the value in the published array.
    /// </summary>
    [DataContract]
    public class AgentHistory
    {
        [DataMember(Order = 0)]
        public int Online { get; set; }
        [DataMember(Order = 1)]
        public TimeSpan OnlineTime { get; set; }
        [DataMember(Order = 2)]
        public int Pause { get; set; }
        [DataMember(Order = 3)]
        public TimeSpan PauseTime { get; set; }
        [DataMember(Order = 4)]
        public int Waiting { get; set; }
        [DataMember(Order = 5)]
        public TimeSpan WaitingTime { get; set; }
        [DataMember(Order = 6)]
        public int Preview { get; set; }
        [DataMember(Order = 7)]
        public TimeSpan PreviewTime { get; set; }
        [DataMember(Order = 8)]
        public int Alerting { get; set; }
        [DataMember(Order = 9)]
        public TimeSpan AlertingTime { get; set; }
        [DataMember(Order = 10)]
        public int Wrapup { get; set; }
        [DataMember(Order = 11)]
        public TimeSpan WrapupTime { get; set; }
        [DataMember(Order = 12)]
        public int Off { get; set; }
        [DataMember(Order = 13)]
        public TimeSpan OffTime { get; set; }
        [DataMember(Order = 14)]
        public TimeSpan WrapupActionTime { get; set; }
        [DataMember(Order = 15)]
        public int OnlineActionInbound { get; set; }
        [DataMember(Order = 16)]
        public TimeSpan OnlineActionInboundTime { get; set; }
        [DataMember(Order = 17)]
        public int WrapupActionInbound { get; set; }
        [DataMember(Order = 18)]
        public TimeSpan WrapupActionInboundTime { get; set; }
        [DataMember(Order = 19)]
        public int OnlineActionOutbound { get; set; }
        [DataMember(Order = 20)]
        public TimeSpan OnlineActionOutboundTime { get; set; }
        [DataMember(Order = 21)]
        public int WrapupActionOutbound { get; set; }
        [DataMember(Order = 22)]
        public TimeSpan WrapupActionOutboundTime { get; set; }
        [DataMember(Order = 23)]
        public int OnlineActionEMail { get; set; }
        [DataMember(Order = 24)]
        public TimeSpan OnlineActionEMailTime { get; set; }
        [DataMember(Order = 25)]
        public int WrapupActionEMail { get; set; }
        [DataMember(Order = 26)]
        public TimeSpan WrapupActionEMailTime { get; set; }
        [DataMember(Order = 27)]
        public int OnlineActionChat { get; set; }
        [DataMember(Order = 28)]
        public TimeSpan OnlineActionChatTime { get; set; }
        [DataMember(Order = 29)]
        public int WrapupActionChat { get; set; }
        [DataMember(Order = 30)]
        public TimeSpan WrapupActionChatTime { get; set; }
        [DataMember(Order = 31)]
        public int ContactHandled { get; set; }
        [DataMember(Order = 32)]
        public TimeSpan ContactHandledTime { get; set; }
        [DataMember(Order = 33)]
        public int ContactInboundHandled { get; set; }
        [DataMember(Order = 34)]
        public TimeSpan ContactInboundHandledTime { get; set; }
        [DataMember(Order = 35)]
        public int ContactOutboundHandled { get; set; }
        [DataMember(Order = 36)]
        public TimeSpan ContactOutboundHandledTime { get; set; }
        [DataMember(Order = 37)]
        public int ContactEMailHandled { get; set; }
        [DataMember(Order = 38)]
        public TimeSpan ContactEMailHandledTime { get; set; }
        [DataMember(Order = 39)]
        public int ContactChatHandled { get; set; }
        [DataMember(Order = 40)]
        public TimeSpan ContactChatHandledTime { get; set; }
        [DataMember(Order = 41)]
        public int ContactMsgReceived { get; set; }
        [DataMember(Order = 42)]
        public int ContactMsgSend { get; set; }
    }
}
