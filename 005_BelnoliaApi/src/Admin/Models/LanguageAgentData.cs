using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents language agent updatable data")]
    [TrackModifiedProperties(true)]
    public class LanguageAgentData
    {
        [DataMember(Order = 1, IsRequired = true)]
        [Description("The language agent level")]
        public Single Level { get; set; }
    }
}
