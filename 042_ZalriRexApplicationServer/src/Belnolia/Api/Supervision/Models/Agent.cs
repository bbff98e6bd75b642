using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Belnolia.Api.Supervision.Models
{
    /// <summary>
    /// An agent's parameters, as the supervision publishes them under "@@Parameters". DataMember
    /// Order is the position of the value in the published array.
    /// </summary>
    [DataContract]
    public class Agent
    {
        [DataMember(Order = 0), StringLength(32)]
        public string AgentId { get; set; }
        [DataMember(Order = 1)]
        public string Account { get; set; }
        [DataMember(Order = 2)]
        public string FirstName { get; set; }
        [DataMember(Order = 3)]
        public string LastName { get; set; }
        [DataMember(Order = 4)]
        public string Extension { get; set; }
        [DataMember(Order = 5)]
        public string IpAddress { get; set; }
        [DataMember(Order = 6)]
        public string Group { get; set; }
        [DataMember(Order = 7)]
        public string SupGroup { get; set; }
        [DataMember(Order = 8)]
        public string Roles { get; set; }
        [DataMember(Order = 9)]
        public bool Active { get; set; }
        [DataMember(Order = 10), StringLength(32)]
        public string PauseId { get; set; }
        [DataMember(Order = 11)]
        public string PauseDescription { get; set; }
        [DataMember(Order = 12)]
        public string[] Teams { get; set; }
    }
}
