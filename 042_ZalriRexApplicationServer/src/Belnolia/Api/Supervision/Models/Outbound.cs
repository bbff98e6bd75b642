using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Belnolia.Api.Supervision.Models
{
    /// <summary>
    /// An outbound activity's parameters, as published under "@@Parameters". DataMember Order is
    /// the position of the value in the published array.
    /// </summary>
    [DataContract]
    public class Outbound
    {
        [DataMember(Order = 0), StringLength(32)]
        public string OutboundId { get; set; }
        [DataMember(Order = 1)]
        public string Description { get; set; }
        [DataMember(Order = 2)]
        public string GroupKey { get; set; }
        [DataMember(Order = 3), StringLength(32)]
        public string CampaignId { get; set; }
        [DataMember(Order = 4)]
        public string CampaignName { get; set; }
        [DataMember(Order = 5)]
        public string MediaType { get; set; }
        [DataMember(Order = 6)]
        public int MediaTypeId { get; set; }
        [DataMember(Order = 7)]
        public string PluginId { get; set; }
        [DataMember(Order = 8), ConversionHelper(Enum = typeof(DialingMode))]
        public string Mode { get; set; }
        [DataMember(Order = 9)]
        public bool Running { get; set; }
    }
}
