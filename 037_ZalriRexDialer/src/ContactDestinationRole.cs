namespace ZalriRex
{
    /// <summary>
    /// Role of a contact destination (e.g. Private, Professional, Unknown). RemoteParty and
    /// LocalParty tell the dialed side from the originating side; LastSpecifiedDestination marks
    /// the destination the contact asked to be called back on.
    /// </summary>
    public enum ContactDestinationRole
    {
        Unknown = 0,
        Private = 1,
        Professional = 2,
        Other = 3,
        LastSpecifiedDestination = 4,
        RemoteParty = 5,
        LocalParty = 6
    }
}
