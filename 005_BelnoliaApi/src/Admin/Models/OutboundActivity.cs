using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents an outbound activity")]
    public class OutboundActivity : Activity
    {
        [DataMember(Order = 0, IsRequired = true)]
        [Description("outbound activity's identifier")]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        [Description("outbound activity's state")]
        public AdminObjectState State { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        [Description("Activity's campaign")]
        public CampaignSummary Campaign { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        [Description("Activity's description")]
        public String Description { get; set; }

        [DataMember(Order = 4, IsRequired = true)]
        [Description("Activity's administration group")]
        public String GroupKey { get; set; }

        [DataMember(Order = 5, IsRequired = true)]
        [Description("Activity's queue")]
        public QueueSummary Queue { get; set; }

        [DataMember(Order = 6, IsRequired = true)]
        [Description("Activity's dialing mode")]
        public String DialingMode { get; set; }

        [DataMember(Order = 100, IsRequired = true)]
        [Description("The outbound activity's timestamp")]
        public Byte[] TimeStamp { get; set; }

        [DataMember(Order = 200, IsRequired = true)]
        [Description("The outbound activity's creator")]
        public UserSummary CreatedBy { get; set; }

        [DataMember(Order = 201, IsRequired = true)]
        [Description("The outbound activity's creation time")]
        public DateTime Created { get; set; }

        [DataMember(Order = 202, IsRequired = true)]
        [Description("The outbound activity's last modificator")]
        public UserSummary ModifiedBy { get; set; }

        [DataMember(Order = 203, IsRequired = true)]
        [Description("The outbound activity's last modification time")]
        public DateTime Modified { get; set; }
    }
}
