using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Supervision.Models
{
    /// <summary>
    /// An agent's real-time state, as published under "@@RealTime". DataMember Order is the
    /// position of the value in the published array.
    /// </summary>
    [DataContract]
    public class AgentRealTime
    {
        [DataMember(Order = 0), ConversionHelper(Enum = typeof(ZalriRex.AgentState))]
        public int StatusIndex { get; set; }
        [DataMember(Order = 1)]
        public string Status { get; set; }
        [DataMember(Order = 2)]
        public DateTime? StatusStartTime { get; set; }
        [DataMember(Order = 3)]
        public string VoiceState { get; set; }
        [DataMember(Order = 4)]
        public bool VoiceAvailable { get; set; }
        [DataMember(Order = 5)]
        public string ChatState { get; set; }
        [DataMember(Order = 6)]
        public bool ChatAvailable { get; set; }
        [DataMember(Order = 7)]
        public string EmailState { get; set; }
        [DataMember(Order = 8)]
        public bool EmailAvailable { get; set; }
        [DataMember(Order = 9)]
        public string ContactList { get; set; }
        [DataMember(Order = 10)]
        public string ActiveVoiceContact { get; set; }
        [DataMember(Order = 11)]
        public int PerQueWaiting { get; set; }
        [DataMember(Order = 12)]
        public int PerQueAbandoned { get; set; }
        [DataMember(Order = 13)]
        public int PerQueProcessed { get; set; }
        [DataMember(Order = 14)]
        public int PerQueEnQueue { get; set; }
        [DataMember(Order = 15)]
        public int AlertLevel { get; set; }
        [DataMember(Order = 16)]
        public int NumericCustom1 { get; set; }
        [DataMember(Order = 17)]
        public int NumericCustom2 { get; set; }
        [DataMember(Order = 18)]
        public int NumericCustom3 { get; set; }
        [DataMember(Order = 19)]
        public int NumericCustom4 { get; set; }
        [DataMember(Order = 20)]
        public int NumericCustom5 { get; set; }
        [DataMember(Order = 21)]
        public int NumericCustom6 { get; set; }
        [DataMember(Order = 22)]
        public int NumericCustom7 { get; set; }
        [DataMember(Order = 23)]
        public int NumericCustom8 { get; set; }
        [DataMember(Order = 24)]
        public int NumericCustom9 { get; set; }
        [DataMember(Order = 25)]
        public int NumericCustom10 { get; set; }
        [DataMember(Order = 26)]
        public string[] MonitoringSupervisors { get; set; }
        [DataMember(Order = 27)]
        public string[] RecordingSupervisors { get; set; }
        [DataMember(Order = 28)]
        public bool IsRecording { get; set; }
        [DataMember(Order = 29)]
        public string[] ViewingSupervisors { get; set; }
        [DataMember(Order = 30)]
        public string[] ListeningSupervisors { get; set; }
        [DataMember(Order = 31)]
        public int ActiveTargetedCallbacks { get; set; }
        [DataMember(Order = 32)]
        public int SoftphoneQualityLevel { get; set; }
        [DataMember(Order = 33)]
        public int SoftphoneAvgInputBitRate { get; set; }
        [DataMember(Order = 34)]
        public int SoftphoneAvgOutputBitRate { get; set; }
        [DataMember(Order = 35)]
        public int SoftphoneAvgJitter { get; set; }
        [DataMember(Order = 36)]
        public int SoftphoneMaxJitter { get; set; }
        [DataMember(Order = 37)]
        public int SoftphoneAvgLoss { get; set; }
        [DataMember(Order = 38)]
        public int SoftphoneMaxLoss { get; set; }
        [DataMember(Order = 39)]
        public bool SoftphoneIntermediate { get; set; }
    }
}
