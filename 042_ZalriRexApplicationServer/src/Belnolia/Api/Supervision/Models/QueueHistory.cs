using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Supervision.Models
{
    /// <summary>
    /// A queue's contacts since the last reset, as published under "@@History". DataMember Order is
    /// the position of the value in the published array.
    /// </summary>
    [DataContract]
    public class QueueHistory
    {
        [DataMember(Order = 0)]
        public int Received { get; set; }
        [DataMember(Order = 1)]
        public TimeSpan ReceivedTime { get; set; }
        [DataMember(Order = 2)]
        public int Processed { get; set; }
        [DataMember(Order = 3)]
        public TimeSpan ProcessedTime { get; set; }
        [DataMember(Order = 4)]
        public int ProcessedDirect { get; set; }
        [DataMember(Order = 5)]
        public TimeSpan ProcessedDirectTime { get; set; }
        [DataMember(Order = 6)]
        public int ProcessedWaiting { get; set; }
        [DataMember(Order = 7)]
        public TimeSpan ProcessedWaitingTime { get; set; }
        [DataMember(Order = 8)]
        public int ProcessedOverflow { get; set; }
        [DataMember(Order = 9)]
        public TimeSpan ProcessedOverflowTime { get; set; }
        [DataMember(Order = 10)]
        public int Abandoned { get; set; }
        [DataMember(Order = 11)]
        public TimeSpan AbandonedTime { get; set; }
        [DataMember(Order = 12)]
        public int MaxQueueSize { get; set; }
        [DataMember(Order = 13)]
        public TimeSpan MaxWaitingTime { get; set; }
        [DataMember(Order = 14)]
        public int SlaHandledInTime { get; set; }
        [DataMember(Order = 15)]
        public int SlaRatioToHandle { get; set; }
        [DataMember(Order = 16)]
        public int SlaRatioHandledInTime { get; set; }
        [DataMember(Order = 17)]
        public int PeakSlaHandledInTime { get; set; }
        [DataMember(Order = 18)]
        public float PeakSlaRatioToHandle { get; set; }
        [DataMember(Order = 19)]
        public float PeakSlaRatioHandledInTime { get; set; }
    }
}
