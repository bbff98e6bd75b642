using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a team")]
    public class Team
    {
        [DataMember(Order = 0, IsRequired = true)]
        [Description("team's identifier")]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        [Description("team's state")]
        public AdminObjectState State { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        [Description("Team's description")]
        public String Description { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        [Description("Team's administration group")]
        public String GroupKey { get; set; }

        [DataMember(Order = 4, IsRequired = true)]
        [Description("Team's wrapup time")]
        public Int32 WrapupTime { get; set; }

        [DataMember(Order = 5, IsRequired = true)]
        [Description("Team's auto ready delay")]
        public Int32 AutoReadyDelay { get; set; }

        [DataMember(Order = 100, IsRequired = true)]
        [Description("The team's timestamp")]
        public Byte[] TimeStamp { get; set; }

        [DataMember(Order = 200, IsRequired = true)]
        [Description("The team's creator")]
        public UserSummary CreatedBy { get; set; }

        [DataMember(Order = 201, IsRequired = true)]
        [Description("The team's creation time")]
        public DateTime Created { get; set; }

        [DataMember(Order = 202, IsRequired = true)]
        [Description("The team's last modificator")]
        public UserSummary ModifiedBy { get; set; }

        [DataMember(Order = 203, IsRequired = true)]
        [Description("The team's last modification time")]
        public DateTime Modified { get; set; }
    }
}
