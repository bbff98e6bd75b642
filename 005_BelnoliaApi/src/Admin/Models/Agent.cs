using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents an agent")]
    public class Agent
    {
        [DataMember(Order = 0, IsRequired = true)]
        [Description("agent's identifier")]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        [Description("agent's state")]
        public AdminObjectState State { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        [Description("Agent's account")]
        public String Account { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        [Description("Agent's first name")]
        public String FirstName { get; set; }

        [DataMember(Order = 4, IsRequired = true)]
        [Description("Agent's last name")]
        public String LastName { get; set; }

        [DataMember(Order = 5, IsRequired = true)]
        [Description("Agent's description")]
        public String Description { get; set; }

        [DataMember(Order = 6, IsRequired = true)]
        [Description("Agent's administration group")]
        public String GroupKey { get; set; }

        [DataMember(Order = 7, IsRequired = true)]
        [Description("Agent's user")]
        public UserSummary User { get; set; }

        [DataMember(Order = 8, IsRequired = true)]
        [Description("Agent's main team")]
        public TeamSummary Team { get; set; }

        [DataMember(Order = 100, IsRequired = true)]
        [Description("The agent's timestamp")]
        public Byte[] TimeStamp { get; set; }

        [DataMember(Order = 200, IsRequired = true)]
        [Description("The agent's creator")]
        public UserSummary CreatedBy { get; set; }

        [DataMember(Order = 201, IsRequired = true)]
        [Description("The agent's creation time")]
        public DateTime Created { get; set; }

        [DataMember(Order = 202, IsRequired = true)]
        [Description("The agent's last modificator")]
        public UserSummary ModifiedBy { get; set; }

        [DataMember(Order = 203, IsRequired = true)]
        [Description("The agent's last modification time")]
        public DateTime Modified { get; set; }
    }
}
