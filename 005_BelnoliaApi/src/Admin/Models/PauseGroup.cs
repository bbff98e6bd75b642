using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a pause group")]
    public class PauseGroup
    {
        [DataMember(Order = 0, IsRequired = true)]
        [Description("pause group's identifier")]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        [Description("pause group's state")]
        public AdminObjectState State { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        [Description("Pause group's description")]
        public String Description { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        [Description("Pause group's administration group")]
        public String GroupKey { get; set; }

        [DataMember(Order = 100, IsRequired = true)]
        [Description("The pause group's timestamp")]
        public Byte[] TimeStamp { get; set; }

        [DataMember(Order = 200, IsRequired = true)]
        [Description("The pause group's creator")]
        public UserSummary CreatedBy { get; set; }

        [DataMember(Order = 201, IsRequired = true)]
        [Description("The pause group's creation time")]
        public DateTime Created { get; set; }

        [DataMember(Order = 202, IsRequired = true)]
        [Description("The pause group's last modificator")]
        public UserSummary ModifiedBy { get; set; }

        [DataMember(Order = 203, IsRequired = true)]
        [Description("The pause group's last modification time")]
        public DateTime Modified { get; set; }
    }
}
