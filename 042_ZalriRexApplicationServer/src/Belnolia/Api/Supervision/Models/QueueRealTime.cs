using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Supervision.Models
{
    /// <summary>
    /// A queue's waiting contacts, as published under "@@RealTime". DataMember Order is the
    /// position of the value in the published array.
    /// </summary>
    [DataContract]
    public class QueueRealTime
    {
        [DataMember(Order = 0)]
        public int Waiting { get; set; }
        [DataMember(Order = 1)]
        public DateTime? OldestEnqueue { get; set; }
        [DataMember(Order = 2)]
        public int AgentInReady { get; set; }
        [DataMember(Order = 3)]
        public int AlertLevel { get; set; }
        [DataMember(Order = 4)]
        public int NumericCustom1 { get; set; }
        [DataMember(Order = 5)]
        public int NumericCustom2 { get; set; }
        [DataMember(Order = 6)]
        public int NumericCustom3 { get; set; }
        [DataMember(Order = 7)]
        public int NumericCustom4 { get; set; }
        [DataMember(Order = 8)]
        public int NumericCustom5 { get; set; }
        [DataMember(Order = 9)]
        public int NumericCustom6 { get; set; }
        [DataMember(Order = 10)]
        public int NumericCustom7 { get; set; }
        [DataMember(Order = 11)]
        public int NumericCustom8 { get; set; }
        [DataMember(Order = 12)]
        public int NumericCustom9 { get; set; }
        [DataMember(Order = 13)]
        public int NumericCustom10 { get; set; }
    }
}
