using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents an agent language")]
    public class AgentLanguage
    {
        [DataMember(Order = 1, IsRequired = true)]
        [Description("agent language's state")]
        public AdminObjectState State { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        [Description("The related language")]
        public LanguageSummary Language { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        [Description("The agent language level")]
        public Single Level { get; set; }

        [DataMember(Order = 100, IsRequired = true)]
        [Description("The agent language's timestamp")]
        public Byte[] TimeStamp { get; set; }

        [DataMember(Order = 200, IsRequired = true)]
        [Description("The agent language's creator")]
        public UserSummary CreatedBy { get; set; }

        [DataMember(Order = 201, IsRequired = true)]
        [Description("The agent language's creation time")]
        public DateTime Created { get; set; }

        [DataMember(Order = 202, IsRequired = true)]
        [Description("The agent language's last modificator")]
        public UserSummary ModifiedBy { get; set; }

        [DataMember(Order = 203, IsRequired = true)]
        [Description("The agent language's last modification time")]
        public DateTime Modified { get; set; }
    }
}
