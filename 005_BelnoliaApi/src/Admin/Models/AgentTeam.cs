using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents an agent team")]
    public class AgentTeam
    {
        [DataMember(Order = 1, IsRequired = true)]
        [Description("agent team's state")]
        public AdminObjectState State { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        [Description("The related team")]
        public TeamSummary Team { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        [Description("The agent team level")]
        public Single Level { get; set; }

        [DataMember(Order = 100, IsRequired = true)]
        [Description("The agent team's timestamp")]
        public Byte[] TimeStamp { get; set; }

        [DataMember(Order = 200, IsRequired = true)]
        [Description("The agent team's creator")]
        public UserSummary CreatedBy { get; set; }

        [DataMember(Order = 201, IsRequired = true)]
        [Description("The agent team's creation time")]
        public DateTime Created { get; set; }

        [DataMember(Order = 202, IsRequired = true)]
        [Description("The agent team's last modificator")]
        public UserSummary ModifiedBy { get; set; }

        [DataMember(Order = 203, IsRequired = true)]
        [Description("The agent team's last modification time")]
        public DateTime Modified { get; set; }
    }
}
