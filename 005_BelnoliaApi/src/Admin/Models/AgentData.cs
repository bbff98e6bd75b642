using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents agent updatable data")]
    [TrackModifiedProperties(true)]
    public class AgentData
    {
        [DataMember(Order = 1, IsRequired = false)]
        [Description("Agent's account")]
        public String Account { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        [Description("Agent's password")]
        public String Password { get; set; }

        [DataMember(Order = 3, IsRequired = false)]
        [Description("Agent's first name")]
        public String FirstName { get; set; }

        [DataMember(Order = 4, IsRequired = false)]
        [Description("Agent's last name")]
        public String LastName { get; set; }

        [DataMember(Order = 5, IsRequired = false)]
        [Description("Agent's description")]
        public String Description { get; set; }

        [DataMember(Order = 6, IsRequired = false)]
        [Description("Agent's administration group")]
        public String GroupKey { get; set; }

        [DataMember(Order = 7, IsRequired = false)]
        [Description("Agent's user")]
        public Nullable<Identifier> User { get; set; }

        [DataMember(Order = 8, IsRequired = false)]
        [Description("Agent's main team")]
        public Nullable<Identifier> Team { get; set; }
    }
}
