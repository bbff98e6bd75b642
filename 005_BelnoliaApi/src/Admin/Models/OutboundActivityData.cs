using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents outbound activity updatable data")]
    [TrackModifiedProperties(true)]
    public class OutboundActivityData
    {
        [DataMember(Order = 1, IsRequired = false)]
        [Description("Activity's description")]
        public String Description { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        [Description("Activity's administration group")]
        public String GroupKey { get; set; }

        [DataMember(Order = 3, IsRequired = false)]
        [Description("Activity's queue")]
        public Nullable<Identifier> Queue { get; set; }

        [DataMember(Order = 4, IsRequired = false)]
        [Description("Activity's dialing mode")]
        public String DialingMode { get; set; }
    }
}
