using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a transaction")]
    public class Transaction
    {
        [DataMember(Order = 0, IsRequired = true)]
        [Description("The transaction's identifier")]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        [Description("The transaction's URI")]
        public Uri Uri { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        [Description("The transaction's creator")]
        public UserSummary CreatedBy { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        [Description("The transaction's creation time")]
        public DateTime Created { get; set; }
    }
}
