using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models.History
{
    /// <summary>
    /// Short description of a past contact
    /// </summary>
    [Serializable]
    [DataContract, Description("Short description of a contact")]
    public class ContactSummary
    {
        [DataMember, Description("Unique identifier of the contact")]
        public string ContactId { get; protected set; }

        [DataMember, Description("Start time of the contact")]
        public DateTime StartTime { get; protected set; }
    }
}
