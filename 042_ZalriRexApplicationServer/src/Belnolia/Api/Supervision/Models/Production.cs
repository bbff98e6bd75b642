using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Supervision.Models
{
    /// <summary>
    /// The production of an agent, an activity or a campaign, as published under "@@Production" in
    /// the order of the supervision's SupProduction list: counts, sums and ratios come as numbers
    /// scaled by 100,000, times in milliseconds. DataMember Order is the position of the value in
    /// the published array.
    /// </summary>
    [DataContract]
    public class Production
    {
        [DataMember(Order = 0), ConversionHelper(Denominator = 100000)]
        public int PositiveCount { get; set; }
        [DataMember(Order = 1), ConversionHelper(Denominator = 100000)]
        public float PositiveSum { get; set; }
        [DataMember(Order = 2), ConversionHelper(Denominator = 100000)]
        public int NegativeCount { get; set; }
        [DataMember(Order = 3), ConversionHelper(Denominator = 100000)]
        public float NegativeSum { get; set; }
        [DataMember(Order = 4), ConversionHelper(Denominator = 100000)]
        public int ArguedCount { get; set; }
        [DataMember(Order = 5), ConversionHelper(Denominator = 100000)]
        public int QualifiedCount { get; set; }
        [DataMember(Order = 6), ConversionHelper(Denominator = 100000)]
        public int NotQualifiedCount { get; set; }
        [DataMember(Order = 7)]
        public TimeSpan DialingActionTime { get; set; }
        [DataMember(Order = 8)]
        public TimeSpan DialingActionPosTime { get; set; }
        [DataMember(Order = 9)]
        public TimeSpan DialingActionNegTime { get; set; }
        [DataMember(Order = 10)]
        public TimeSpan DialingActionArgTime { get; set; }
        [DataMember(Order = 11)]
        public TimeSpan OnlineActionTime { get; set; }
        [DataMember(Order = 12)]
        public TimeSpan OnlineActionPosTime { get; set; }
        [DataMember(Order = 13)]
        public TimeSpan OnlineActionNegTime { get; set; }
        [DataMember(Order = 14)]
        public TimeSpan OnlineActionArgTime { get; set; }
        [DataMember(Order = 15)]
        public TimeSpan OnHoldActionTime { get; set; }
        [DataMember(Order = 16)]
        public TimeSpan OnHoldActionPosTime { get; set; }
        [DataMember(Order = 17)]
        public TimeSpan OnHoldActionNegTime { get; set; }
        [DataMember(Order = 18)]
        public TimeSpan OnHoldActionArgTime { get; set; }
        [DataMember(Order = 19)]
        public TimeSpan WrapUpActionTime { get; set; }
        [DataMember(Order = 20)]
        public TimeSpan WrapUpActionPosTime { get; set; }
        [DataMember(Order = 21)]
        public TimeSpan WrapUpActionNegTime { get; set; }
        [DataMember(Order = 22)]
        public TimeSpan WrapUpActionArgTime { get; set; }
        [DataMember(Order = 23), ConversionHelper(Denominator = 100000)]
        public int CompletedContacts { get; set; }
        [DataMember(Order = 24)]
        public TimeSpan CompletedContactsTime { get; set; }
        [DataMember(Order = 25)]
        public TimeSpan CommunicationActionTime { get; set; }
        [DataMember(Order = 26)]
        public TimeSpan CommunicationActionPosTime { get; set; }
        [DataMember(Order = 27)]
        public TimeSpan CommunicationActionNegTime { get; set; }
        [DataMember(Order = 28)]
        public TimeSpan CommunicationActionArgTime { get; set; }
        [DataMember(Order = 29)]
        public TimeSpan WorkActionTime { get; set; }
        [DataMember(Order = 30)]
        public TimeSpan WorkActionPosTime { get; set; }
        [DataMember(Order = 31)]
        public TimeSpan WorkActionNegTime { get; set; }
        [DataMember(Order = 32)]
        public TimeSpan WorkActionArgTime { get; set; }
        [DataMember(Order = 33)]
        public TimeSpan AvgArgComTime { get; set; }
        [DataMember(Order = 34)]
        public TimeSpan AvgArgWorkTime { get; set; }
        [DataMember(Order = 35)]
        public TimeSpan AvgPosComTime { get; set; }
        [DataMember(Order = 36)]
        public TimeSpan AvgPosWorkTime { get; set; }
        [DataMember(Order = 37)]
        public TimeSpan AvgNegComTime { get; set; }
        [DataMember(Order = 38)]
        public TimeSpan AvgNegWorkTime { get; set; }
        [DataMember(Order = 39), ConversionHelper(Denominator = 100000)]
        public float RatioTotQualTot { get; set; }
        [DataMember(Order = 40), ConversionHelper(Denominator = 100000)]
        public float RatioArgTot { get; set; }
        [DataMember(Order = 41), ConversionHelper(Denominator = 100000)]
        public float RatioArgTotQual { get; set; }
        [DataMember(Order = 42), ConversionHelper(Denominator = 100000)]
        public float RatioPosTot { get; set; }
        [DataMember(Order = 43), ConversionHelper(Denominator = 100000)]
        public float RatioPosTotQual { get; set; }
        [DataMember(Order = 44), ConversionHelper(Denominator = 100000)]
        public float RatioPosArg { get; set; }
        [DataMember(Order = 45), ConversionHelper(Denominator = 100000)]
        public float RatioNegTot { get; set; }
        [DataMember(Order = 46), ConversionHelper(Denominator = 100000)]
        public float RatioNegTotQual { get; set; }
        [DataMember(Order = 47), ConversionHelper(Denominator = 100000)]
        public float RatioNegArg { get; set; }
        [DataMember(Order = 48), ConversionHelper(Denominator = 100000)]
        public float AvgPosValue { get; set; }
        [DataMember(Order = 49), ConversionHelper(Denominator = 100000)]
        public float AvgNegValue { get; set; }
        [DataMember(Order = 50), ConversionHelper(Denominator = 100000)]
        public int Reset { get; set; }
        [DataMember(Order = 51), ConversionHelper(Denominator = 100000)]
        public int AgentHandledCount { get; set; }
        [DataMember(Order = 52)]
        public TimeSpan AvgComTime { get; set; }
    }
}
