using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Belnolia.Api.Supervision.Models
{
    /// <summary>
    /// An inbound activity's parameters, as published under "@@Parameters". DataMember Order is the
    /// position of the value in the published array.
    /// </summary>
    [DataContract]
    public class Inbound
    {
        [DataMember(Order = 0), StringLength(32)]
        public string InboundId { get; set; }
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
    }
}
