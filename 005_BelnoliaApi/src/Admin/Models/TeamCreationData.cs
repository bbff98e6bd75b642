using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents team creation data")]
    [TrackModifiedProperties(true)]
    public class TeamCreationData
    {
        [DataMember(Order = 1, IsRequired = true)]
        [Description("Team's description")]
        public String Description { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        [Description("Team's administration group")]
        public String GroupKey { get; set; }

        [DataMember(Order = 3, IsRequired = false)]
        [Description("Team's wrapup time")]
        public Nullable<Int32> WrapupTime { get; set; }

        [DataMember(Order = 4, IsRequired = false)]
        [Description("Team's auto ready delay")]
        public Nullable<Int32> AutoReadyDelay { get; set; }
    }
}
