using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    /// <summary>
    /// State of an administration object (the State column of the admin tables).
    /// </summary>
    [DataContract]
    public enum AdminObjectState
    {
        [EnumMember]
        Inactive = 0,
        [EnumMember]
        Active = 1
    }
}
