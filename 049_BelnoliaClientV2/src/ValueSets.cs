using System;

namespace Belnolia.ClientV2
{
    /// <summary>
    /// Production figures of an item, in the published production order: counts and ratios come
    /// scaled by 100,000, times in milliseconds.
    /// </summary>
    public class ProductionValues : SupervisionDataCollection
    {
        [SupervisionDataAttribute(RawDataIndex = 0, ConverterType = typeof(NumericToIntConverterFactory))]
        public int PositiveCount { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 1, ConverterType = typeof(NumericToFloatConverterFactory))]
        public float PositiveSum { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 2, ConverterType = typeof(NumericToIntConverterFactory))]
        public int NegativeCount { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 3, ConverterType = typeof(NumericToFloatConverterFactory))]
        public float NegativeSum { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 4, ConverterType = typeof(NumericToIntConverterFactory))]
        public int ArguedCount { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 5, ConverterType = typeof(NumericToIntConverterFactory))]
        public int QualifiedCount { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 6, ConverterType = typeof(NumericToIntConverterFactory))]
        public int NotQualifiedCount { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 7)]
        public TimeSpan DialingActionTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 8)]
        public TimeSpan DialingActionPosTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 9)]
        public TimeSpan DialingActionNegTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 10)]
        public TimeSpan DialingActionArgTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 11)]
        public TimeSpan OnlineActionTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 12)]
        public TimeSpan OnlineActionPosTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 13)]
        public TimeSpan OnlineActionNegTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 14)]
        public TimeSpan OnlineActionArgTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 15)]
        public TimeSpan OnHoldActionTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 16)]
        public TimeSpan OnHoldActionPosTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 17)]
        public TimeSpan OnHoldActionNegTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 18)]
        public TimeSpan OnHoldActionArgTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 19)]
        public TimeSpan WrapUpActionTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 20)]
        public TimeSpan WrapUpActionPosTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 21)]
        public TimeSpan WrapUpActionNegTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 22)]
        public TimeSpan WrapUpActionArgTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 23, ConverterType = typeof(NumericToIntConverterFactory))]
        public int CompletedContacts { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 24)]
        public TimeSpan CompletedContactsTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 25)]
        public TimeSpan CommunicationActionTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 26)]
        public TimeSpan CommunicationActionPosTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 27)]
        public TimeSpan CommunicationActionNegTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 28)]
        public TimeSpan CommunicationActionArgTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 29)]
        public TimeSpan WorkActionTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 30)]
        public TimeSpan WorkActionPosTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 31)]
        public TimeSpan WorkActionNegTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 32)]
        public TimeSpan WorkActionArgTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 33)]
        public TimeSpan AvgArgComTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 34)]
        public TimeSpan AvgArgWorkTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 35)]
        public TimeSpan AvgPosComTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 36)]
        public TimeSpan AvgPosWorkTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 37)]
        public TimeSpan AvgNegComTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 38)]
        public TimeSpan AvgNegWorkTime { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 39, ConverterType = typeof(NumericToFloatConverterFactory))]
        public float RatioTotQualTot { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 40, ConverterType = typeof(NumericToFloatConverterFactory))]
        public float RatioArgTot { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 41, ConverterType = typeof(NumericToFloatConverterFactory))]
        public float RatioArgTotQual { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 42, ConverterType = typeof(NumericToFloatConverterFactory))]
        public float RatioPosTot { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 43, ConverterType = typeof(NumericToFloatConverterFactory))]
        public float RatioPosTotQual { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 44, ConverterType = typeof(NumericToFloatConverterFactory))]
        public float RatioPosArg { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 45, ConverterType = typeof(NumericToFloatConverterFactory))]
        public float RatioNegTot { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 46, ConverterType = typeof(NumericToFloatConverterFactory))]
        public float RatioNegTotQual { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 47, ConverterType = typeof(NumericToFloatConverterFactory))]
        public float RatioNegArg { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 48, ConverterType = typeof(NumericToFloatConverterFactory))]
        public float AvgPosValue { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 49, ConverterType = typeof(NumericToFloatConverterFactory))]
        public float AvgNegValue { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 50, ConverterType = typeof(NumericToIntConverterFactory))]
        public int Reset { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 51, ConverterType = typeof(NumericToIntConverterFactory))]
        public int AgentHandledCount { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 52)]
        public TimeSpan AvgComTime { get; internal set; }
    }

    /// <summary>
    /// The dialer's record counts for the contact lists of an outbound activity or a campaign.
    /// </summary>
    public class ContactListInfoValues : SupervisionDataCollection
    {
        [SupervisionDataAttribute(RawDataIndex = 0)]
        public int Total { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 1)]
        public int ToCall { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 2)]
        public int Fresh { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 3)]
        public int Callbacks { get; internal set; }

        [SupervisionDataAttribute(RawDataIndex = 4)]
        public int AvgQuotaProgress { get; internal set; }
    }

    /// <summary>
    /// Contact list counts summed over campaigns.
    /// </summary>
    public class ContactListInfoTotal : ContactListInfoValues
    {
    }

    /// <summary>
    /// Inbound real-time counts summed over activities.
    /// </summary>
    public class InboundRealTimeTotal : SupervisionDataCollection
    {
    }
}
