using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a pause")]
    public class Pause
    {
        [DataMember(Order = 0, IsRequired = true)]
        [Description("pause's identifier")]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        [Description("pause's state")]
        public AdminObjectState State { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        [Description("Pause's description")]
        public String Description { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        [Description("Pause's administration group")]
        public String GroupKey { get; set; }

        [DataMember(Order = 4, IsRequired = true)]
        [Description("Pause's team")]
        public TeamSummary Team { get; set; }

        [DataMember(Order = 100, IsRequired = true)]
        [Description("The pause's timestamp")]
        public Byte[] TimeStamp { get; set; }

        [DataMember(Order = 200, IsRequired = true)]
        [Description("The pause's creator")]
        public UserSummary CreatedBy { get; set; }

        [DataMember(Order = 201, IsRequired = true)]
        [Description("The pause's creation time")]
        public DateTime Created { get; set; }

        [DataMember(Order = 202, IsRequired = true)]
        [Description("The pause's last modificator")]
        public UserSummary ModifiedBy { get; set; }

        [DataMember(Order = 203, IsRequired = true)]
        [Description("The pause's last modification time")]
        public DateTime Modified { get; set; }
    }
}
