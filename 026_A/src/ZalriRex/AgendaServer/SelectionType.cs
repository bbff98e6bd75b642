namespace ZalriRex.AgendaServer
{
    /// <summary>
    /// How the agenda page picks the appointments it shows.
    /// </summary>
    public enum SelectionType
    {
        ByMemberContext,
    }
}
