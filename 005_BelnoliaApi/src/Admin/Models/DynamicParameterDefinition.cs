using System;
using System.Runtime.Serialization;
using Belnolia.Client.Admin;

namespace Belnolia.Api.Admin.Models
{
    /// <summary>
    /// Definition of a dynamic parameter: its id, short code, name, type and parent parameter.
    /// </summary>
    [Serializable]
    [DataContract]
    public class DynamicParameterDefinition
    {
        [DataMember]
        public String Id { get; set; }

        [DataMember]
        public String ParentId { get; set; }

        [DataMember]
        public String ShortCode { get; set; }

        [DataMember]
        public String Name { get; set; }

        [DataMember]
        public DynamicParameterType Type { get; set; }
    }
}
