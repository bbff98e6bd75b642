using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    /// <summary>
    /// Reference to an administration object, by id or by URI (the controller extracts the id from
    /// the URI when only the URI is given).
    /// </summary>
    [Serializable]
    [DataContract]
    public struct Identifier
    {
        [DataMember(Order = 0, IsRequired = false)]
        [Description("The object's identifier")]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = false)]
        [Description("The object's URI")]
        public Uri Uri { get; set; }
    }
}
