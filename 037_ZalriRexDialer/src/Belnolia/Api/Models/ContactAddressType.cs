using System;

namespace Belnolia.Api.Models
{
    /// <summary>
    /// Kind and role of a contact address in the API model, as flags: a dialer destination's type
    /// name and role name are each parsed into this enum and combined.
    /// </summary>
    [Flags]
    public enum ContactAddressType
    {
        Unknown = 0,
        Fixed = 0x01,
        Fixe = Fixed,
        Mobile = 0x02,
        Number = 0x04,
        Phone = Number,
        Email = 0x08,
        Private = 0x10,
        Professional = 0x20,
        Other = 0x40,
        LastSpecifiedDestination = 0x80,
        RemoteParty = 0x100,
        LocalParty = 0x200
    }
}
