using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents skill creation data")]
    [TrackModifiedProperties(true)]
    public class SkillCreationData
    {
        [DataMember(Order = 1, IsRequired = true)]
        [Description("Skill's description")]
        public String Description { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        [Description("Skill's administration group")]
        public String GroupKey { get; set; }
    }
}
