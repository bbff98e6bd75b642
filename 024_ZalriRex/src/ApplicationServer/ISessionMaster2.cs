namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// A session master bounding the events queued in each session (domain "maxeventsqueuelength")
    /// </summary>
    public interface ISessionMaster2 : ISessionMaster
    {
        int MaxEventsQueueLength { get; set; }
    }
}
