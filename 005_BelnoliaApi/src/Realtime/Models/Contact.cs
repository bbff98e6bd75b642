using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Realtime.Models
{
    /// <summary>
    /// An active contact, as the dispatcher knows it
    /// </summary>
    [Serializable]
    [DataContract, Description("Description of an active contact")]
    public class Contact
    {
        [DataMember, Description("Unique identifier of the contact")]
        public string ContactId { get; set; }

        [DataMember, Description("Language of the contact")]
        public string Language { get; set; }
    }
}
