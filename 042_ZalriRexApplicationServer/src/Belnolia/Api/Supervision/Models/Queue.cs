using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Belnolia.Api.Supervision.Models
{
    /// <summary>
    /// A queue's parameters, as published under "@@Parameters". DataMember Order is the position of
    /// the value in the published array.
    /// </summary>
    [DataContract]
    public class Queue
    {
        [DataMember(Order = 0), StringLength(32)]
        public string QueueId { get; set; }
        [DataMember(Order = 1)]
        public string Description { get; set; }
        [DataMember(Order = 2)]
        public string GroupKey { get; set; }
        [DataMember(Order = 3)]
        public string Type { get; set; }
    }
}
