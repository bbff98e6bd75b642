using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Realtime.Models
{
    /// <summary>
    /// A prompt resolved for a language: its file and the domain serving it
    /// </summary>
    [Serializable]
    [DataContract, Description("Description of a prompt")]
    public class PromptValue
    {
        [DataMember, Description("Unique identifier of the prompt")]
        public string PromptId { get; set; }

        [DataMember, Description("Language of the prompt")]
        public string Language { get; set; }

        [DataMember, Description("File name of the prompt")]
        public string FileName { get; set; }

        [DataMember, Description("Domain serving the prompt")]
        public string Domain { get; set; }
    }
}
