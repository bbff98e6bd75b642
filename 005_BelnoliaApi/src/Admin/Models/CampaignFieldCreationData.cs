using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents campaign field creation data")]
    [TrackModifiedProperties(true)]
    public class CampaignFieldCreationData
    {
        [DataMember(Order = 1, IsRequired = true)]
        [Description("Field's name")]
        public String Name { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        [Description("Field's description")]
        public String Description { get; set; }

        [DataMember(Order = 3, IsRequired = false)]
        [Description("Field's data type")]
        public String DataType { get; set; }

        [DataMember(Order = 4, IsRequired = false)]
        [Description("Field's length")]
        public Nullable<Int32> Length { get; set; }

        [DataMember(Order = 5, IsRequired = false)]
        [Description("Indicates if the field's values are unique")]
        public Nullable<Boolean> Unique { get; set; }
    }
}
