using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents skill agent updatable data")]
    [TrackModifiedProperties(true)]
    public class SkillAgentData
    {
        [DataMember(Order = 1, IsRequired = true)]
        [Description("The skill agent level")]
        public Single Level { get; set; }
    }
}
