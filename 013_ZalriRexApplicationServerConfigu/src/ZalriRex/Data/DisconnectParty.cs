using System;

namespace ZalriRex.Data
{
    /// <summary>
    /// Party that ended a contact
    /// </summary>
    public enum DisconnectParty
    {
        Unknown = 0,
        notset = Unknown,
        Customer = 1,
        Agent = 2,
        System = 3,
        Acd = 4,
        Preprocessor = 5,
        Container = 6,
        SYSTEM = System
    }
}
