using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents agent skill updatable data")]
    [TrackModifiedProperties(true)]
    public class AgentSkillData
    {
        [DataMember(Order = 1, IsRequired = true)]
        [Description("The agent skill level")]
        public Single Level { get; set; }
    }
}
