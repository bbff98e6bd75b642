using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Supervision.Models
{
    /// <summary>
    /// An outbound activity's contacts since the last reset, as published under "@@History".
    /// DataMember Order is the position of the value in the published array.
    /// </summary>
    [DataContract]
    public class OutboundHistory
    {
        [DataMember(Order = 0)]
        public int Dialled { get; set; }
        [DataMember(Order = 1)]
        public TimeSpan DialledTime { get; set; }
        [DataMember(Order = 2)]
        public int EndInSystemProcessing { get; set; }
        [DataMember(Order = 3)]
        public TimeSpan EndInSystemProcessingTime { get; set; }
        [DataMember(Order = 4)]
        public int EndInIvr { get; set; }
        [DataMember(Order = 5)]
        public TimeSpan EndInIvrTime { get; set; }
        [DataMember(Order = 6)]
        public int IvrFinish { get; set; }
        [DataMember(Order = 7)]
        public TimeSpan IvrFinishTime { get; set; }
        [DataMember(Order = 8)]
        public int IvrAbandoned { get; set; }
        [DataMember(Order = 9)]
        public TimeSpan IvrAbandonedTime { get; set; }
        [DataMember(Order = 10)]
        public int Abandoned { get; set; }
        [DataMember(Order = 11)]
        public TimeSpan AbandonedTime { get; set; }
        [DataMember(Order = 12)]
        public int OverflowCount { get; set; }
        [DataMember(Order = 13)]
        public int OverflowContact { get; set; }
        [DataMember(Order = 14)]
        public int ToAgent { get; set; }
        [DataMember(Order = 15)]
        public TimeSpan ToAgentTime { get; set; }
        [DataMember(Order = 16)]
        public int Direct { get; set; }
        [DataMember(Order = 17)]
        public TimeSpan DirectTime { get; set; }
        [DataMember(Order = 18)]
        public int Waiting { get; set; }
        [DataMember(Order = 19)]
        public TimeSpan WaitingTime { get; set; }
        [DataMember(Order = 20)]
        public int Transfer { get; set; }
        [DataMember(Order = 21)]
        public TimeSpan TransferTime { get; set; }
    }
}
