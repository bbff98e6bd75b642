using System.Runtime.Serialization;

namespace Belnolia.Api.Supervision.Models
{
    /// <summary>
    /// An outbound activity's contacts by state, as published under "@@RealTime". DataMember Order
    /// is the position of the value in the published array.
    /// </summary>
    [DataContract]
    public class OutboundRealTime
    {
        [DataMember(Order = 0)]
        public int SystemPreprocessing { get; set; }
        [DataMember(Order = 1)]
        public int Closing { get; set; }
        [DataMember(Order = 2)]
        public int Ivr { get; set; }
        [DataMember(Order = 3)]
        public int Waiting { get; set; }
        [DataMember(Order = 4)]
        public int Online { get; set; }
        [DataMember(Order = 5)]
        public int WrapUp { get; set; }
        [DataMember(Order = 6)]
        public int Transfer { get; set; }
        [DataMember(Order = 7)]
        public int Overflowing { get; set; }
        [DataMember(Order = 8)]
        public int Preview { get; set; }
        [DataMember(Order = 9)]
        public int AlertLevel { get; set; }
        [DataMember(Order = 10)]
        public int NumericCustom1 { get; set; }
        [DataMember(Order = 11)]
        public int NumericCustom2 { get; set; }
        [DataMember(Order = 12)]
        public int NumericCustom3 { get; set; }
        [DataMember(Order = 13)]
        public int NumericCustom4 { get; set; }
        [DataMember(Order = 14)]
        public int NumericCustom5 { get; set; }
        [DataMember(Order = 15)]
        public int NumericCustom6 { get; set; }
        [DataMember(Order = 16)]
        public int NumericCustom7 { get; set; }
        [DataMember(Order = 17)]
        public int NumericCustom8 { get; set; }
        [DataMember(Order = 18)]
        public int NumericCustom9 { get; set; }
        [DataMember(Order = 19)]
        public int NumericCustom10 { get; set; }
        [DataMember(Order = 20)]
        public int ActiveTargetedCallbacks { get; set; }
    }
}
