using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Dialer
{
    /// <summary>
    /// Levels of the dialing groups' trace lines.
    /// </summary>
    internal static class MonitorTrace
    {
        internal const MonitoringLevel TraceInfo = MonitoringLevel.Information;
        internal const MonitoringLevel TraceWarning = MonitoringLevel.Warning;
    }
}
