using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents team agent updatable data")]
    [TrackModifiedProperties(true)]
    public class TeamAgentData
    {
        [DataMember(Order = 1, IsRequired = true)]
        [Description("The team agent level")]
        public Single Level { get; set; }
    }
}
