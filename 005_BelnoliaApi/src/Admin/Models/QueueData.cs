using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents queue updatable data")]
    [TrackModifiedProperties(true)]
    public class QueueData
    {
        [DataMember(Order = 1, IsRequired = false)]
        [Description("Queue's description")]
        public String Description { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        [Description("Queue's administration group")]
        public String GroupKey { get; set; }

        [DataMember(Order = 3, IsRequired = false)]
        [Description("Queue's short code")]
        public String ShortCode { get; set; }

        [DataMember(Order = 4, IsRequired = false)]
        [Description("Queue's campaign")]
        public Nullable<Identifier> Campaign { get; set; }

        [DataMember(Order = 5, IsRequired = false)]
        [Description("Queue's wait resource")]
        public String WaitResource { get; set; }
    }
}
