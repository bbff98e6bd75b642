using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a skill")]
    public class Skill
    {
        [DataMember(Order = 0, IsRequired = true)]
        [Description("skill's identifier")]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        [Description("skill's state")]
        public AdminObjectState State { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        [Description("Skill's description")]
        public String Description { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        [Description("Skill's administration group")]
        public String GroupKey { get; set; }

        [DataMember(Order = 100, IsRequired = true)]
        [Description("The skill's timestamp")]
        public Byte[] TimeStamp { get; set; }

        [DataMember(Order = 200, IsRequired = true)]
        [Description("The skill's creator")]
        public UserSummary CreatedBy { get; set; }

        [DataMember(Order = 201, IsRequired = true)]
        [Description("The skill's creation time")]
        public DateTime Created { get; set; }

        [DataMember(Order = 202, IsRequired = true)]
        [Description("The skill's last modificator")]
        public UserSummary ModifiedBy { get; set; }

        [DataMember(Order = 203, IsRequired = true)]
        [Description("The skill's last modification time")]
        public DateTime Modified { get; set; }
    }
}
