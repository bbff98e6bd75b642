using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents language creation data")]
    [TrackModifiedProperties(true)]
    public class LanguageCreationData
    {
        [DataMember(Order = 1, IsRequired = true)]
        [Description("Language's code")]
        public String LanguageCode { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        [Description("Language's description")]
        public String Description { get; set; }
    }
}
