using System;

namespace ZalriRex.Admin
{
    /// <summary>
    /// What the agent opens the address book for: an outbound contact, or (ContactInfos) the
    /// addresses of the current contact first
    /// </summary>
    [Flags]
    public enum AddressBookGoal
    {
        None = 0,
        OutBound = 1,
        ContactInfos = 2
    }
}
