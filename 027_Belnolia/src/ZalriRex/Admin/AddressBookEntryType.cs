namespace ZalriRex.Admin
{
    /// <summary>
    /// What an address book entry points to: its own number/e-mail/IM address, or an agent, a
    /// queue, an inbound activity or a team by id
    /// </summary>
    public enum AddressBookEntryType
    {
        Number = 0,
        Agent = 1,
        Queue = 2,
        Activity = 3,
        Team = 4
    }
}
