using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a team agent")]
    public class TeamAgent
    {
        [DataMember(Order = 1, IsRequired = true)]
        [Description("team agent's state")]
        public AdminObjectState State { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        [Description("The related agent")]
        public AgentSummary Agent { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        [Description("The team agent level")]
        public Single Level { get; set; }

        [DataMember(Order = 100, IsRequired = true)]
        [Description("The team agent's timestamp")]
        public Byte[] TimeStamp { get; set; }

        [DataMember(Order = 200, IsRequired = true)]
        [Description("The team agent's creator")]
        public UserSummary CreatedBy { get; set; }

        [DataMember(Order = 201, IsRequired = true)]
        [Description("The team agent's creation time")]
        public DateTime Created { get; set; }

        [DataMember(Order = 202, IsRequired = true)]
        [Description("The team agent's last modificator")]
        public UserSummary ModifiedBy { get; set; }

        [DataMember(Order = 203, IsRequired = true)]
        [Description("The team agent's last modification time")]
        public DateTime Modified { get; set; }
    }
}
