using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    /// <summary>
    /// Short form of an administration object: its id, its URI and its description.
    /// </summary>
    [Serializable]
    [DataContract]
    public class Summary
    {
        [DataMember(Order = 0, IsRequired = true)]
        [Description("The object's identifier")]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        [Description("The object's URI")]
        public Uri Uri { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        [Description("The object's description")]
        public String Description { get; set; }
    }
}
