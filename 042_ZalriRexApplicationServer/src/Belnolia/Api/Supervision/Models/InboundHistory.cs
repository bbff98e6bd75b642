using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Supervision.Models
{
    /// <summary>
    /// An inbound activity's contacts since the last reset, as published under "@@History".
    /// DataMember Order is the position of the value in the published array.
    /// </summary>
    [DataContract]
    public class InboundHistory
    {
        [DataMember(Order = 0)]
        public int Received { get; set; }
        [DataMember(Order = 1)]
        public TimeSpan ReceivedTime { get; set; }
        [DataMember(Order = 2)]
        public int Closed { get; set; }
        [DataMember(Order = 3)]
        public TimeSpan ClosedTime { get; set; }
        [DataMember(Order = 4)]
        public int EndInSystemProcessing { get; set; }
        [DataMember(Order = 5)]
        public TimeSpan EndInSystemProcessingTime { get; set; }
        [DataMember(Order = 6)]
        public int EndInIvr { get; set; }
        [DataMember(Order = 7)]
        public TimeSpan EndInIvrTime { get; set; }
        [DataMember(Order = 8)]
        public int IvrFinish { get; set; }
        [DataMember(Order = 9)]
        public TimeSpan IvrFinishTime { get; set; }
        [DataMember(Order = 10)]
        public int IvrAbandoned { get; set; }
        [DataMember(Order = 11)]
        public TimeSpan IvrAbandonedTime { get; set; }
        [DataMember(Order = 12)]
        public int Abandoned { get; set; }
        [DataMember(Order = 13)]
        public TimeSpan AbandonedTime { get; set; }
        [DataMember(Order = 14)]
        public int HandledByAgent { get; set; }
        [DataMember(Order = 15)]
        public TimeSpan HandledByAgentTime { get; set; }
        [DataMember(Order = 16)]
        public int OverflowCount { get; set; }
        [DataMember(Order = 17)]
        public int OverflowContact { get; set; }
        [DataMember(Order = 18)]
        public int Waiting { get; set; }
        [DataMember(Order = 19)]
        public TimeSpan WaitingTime { get; set; }
        [DataMember(Order = 20)]
        public int Direct { get; set; }
        [DataMember(Order = 21)]
        public TimeSpan DirectTime { get; set; }
        [DataMember(Order = 22)]
        public int Transfer { get; set; }
        [DataMember(Order = 23)]
        public TimeSpan TransferTime { get; set; }
        [DataMember(Order = 24)]
        public int ContactMsgSend { get; set; }
        [DataMember(Order = 25)]
        public int ContactMsgReceived { get; set; }
        [DataMember(Order = 26)]
        public int SlaHandledInTime { get; set; }
        [DataMember(Order = 27)]
        public int SlaRatioToHandle { get; set; }
        [DataMember(Order = 28)]
        public int SlaRatioHandledInTime { get; set; }
        [DataMember(Order = 29)]
        public int PeakSlaHandledInTime { get; set; }
        [DataMember(Order = 30)]
        public float PeakSlaRatioToHandle { get; set; }
        [DataMember(Order = 31)]
        public float PeakSlaRatioHandledInTime { get; set; }
    }
}
