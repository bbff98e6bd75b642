namespace ZalriRex.Statistics
{
    internal static class Constants
    {
        /// <summary>
        /// AppDomain data slot of the shared monitor.
        /// </summary>
        internal const string MonitoringInstance = "Monitoring";

        /// <summary>
        /// Monitor created when the slot is empty.
        /// </summary>
        internal const string MonitoringInstanceType = "ZalriRex.ApplicationServer.Diagnostics.TraceMonitoring";
    }
}
