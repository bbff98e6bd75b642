using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a campaign field")]
    public class CampaignField
    {
        [DataMember(Order = 0, IsRequired = true)]
        [Description("campaign field's identifier")]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        [Description("campaign field's state")]
        public AdminObjectState State { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        [Description("Activity's campaign")]
        public CampaignSummary Campaign { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        [Description("Field's name")]
        public String Name { get; set; }

        [DataMember(Order = 4, IsRequired = true)]
        [Description("Field's description")]
        public String Description { get; set; }

        [DataMember(Order = 5, IsRequired = true)]
        [Description("Field's data type")]
        public String DataType { get; set; }

        [DataMember(Order = 6, IsRequired = true)]
        [Description("Field's length")]
        public Int32 Length { get; set; }

        [DataMember(Order = 7, IsRequired = true)]
        [Description("Indicates if the field's values are unique")]
        public Boolean Unique { get; set; }

        [DataMember(Order = 100, IsRequired = true)]
        [Description("The campaign field's timestamp")]
        public Byte[] TimeStamp { get; set; }

        [DataMember(Order = 200, IsRequired = true)]
        [Description("The campaign field's creator")]
        public UserSummary CreatedBy { get; set; }

        [DataMember(Order = 201, IsRequired = true)]
        [Description("The campaign field's creation time")]
        public DateTime Created { get; set; }

        [DataMember(Order = 202, IsRequired = true)]
        [Description("The campaign field's last modificator")]
        public UserSummary ModifiedBy { get; set; }

        [DataMember(Order = 203, IsRequired = true)]
        [Description("The campaign field's last modification time")]
        public DateTime Modified { get; set; }
    }
}
