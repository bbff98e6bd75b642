using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents agent language updatable data")]
    [TrackModifiedProperties(true)]
    public class AgentLanguageData
    {
        [DataMember(Order = 1, IsRequired = true)]
        [Description("The agent language level")]
        public Single Level { get; set; }
    }
}
