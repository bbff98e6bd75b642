using System.Runtime.Serialization;

namespace Belnolia.Api.Supervision.Models
{
    /// <summary>
    /// The dialer's remark on an outbound activity, as published under "@@Remarks": the remark
    /// text, and the connection probability and congestion ratio sent scaled by 100,000. DataMember
    /// Order is the position of the value in the published array.
    /// </summary>
    [DataContract]
    public class OutboundRemark
    {
        [DataMember(Order = 0)]
        public string DialRemark { get; set; }
        [DataMember(Order = 1), ConversionHelper(Denominator = 100000)]
        public float ConnectionProbability { get; set; }
        [DataMember(Order = 2), ConversionHelper(Denominator = 100000)]
        public float CongestionRatio { get; set; }
        [DataMember(Order = 3)]
        public int AlertLevel { get; set; }
    }
}
