using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents pause updatable data")]
    [TrackModifiedProperties(true)]
    public class PauseData
    {
        [DataMember(Order = 1, IsRequired = false)]
        [Description("Pause's description")]
        public String Description { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        [Description("Pause's administration group")]
        public String GroupKey { get; set; }

        [DataMember(Order = 3, IsRequired = false)]
        [Description("Pause's team")]
        public Nullable<Identifier> Team { get; set; }
    }
}
