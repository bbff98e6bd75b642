using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [DataContract]
    public enum AddressBookOptionRestricted
    {
        [EnumMember]
        Allowed,
        [EnumMember]
        Denied
    }
}
